/*
 * Checks a compact signed entitlement token and turns it into an EntitlementSnapshot. Verify
 * checks the header and signature first, then decodes and checks the claims. It throws
 * EntitlementVerificationException at the first failed check. Decode is shared by both stages and
 * turns malformed input into the same exception type. Each call builds and disposes its own RSA
 * object from the configured PEM keys.
 */
using System.Security.Cryptography;
using System.Text.Json;

using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>
/// Settings used to check a signed entitlement's issuer, audience and signing key.
/// </summary>
public sealed record EntitlementVerificationOptions
{
    public required string Issuer { get; init; }
    public required string Audience { get; init; }
    /// <summary>
    /// Public keys indexed by key id.
    /// </summary>
    public required IReadOnlyDictionary<string, string> PublicKeysById { get; init; }
    /// <summary>
    /// Tolerance for time-based checks, 2 minutes unless set.
    /// </summary>
    public TimeSpan AllowedClockSkew { get; init; } = TimeSpan.FromMinutes(2);
}

public sealed class EntitlementVerificationException : Exception
{
    public EntitlementVerificationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Checks a <see cref="SignedEntitlement"/>: RS256 signature by a key of the configured keyring,
/// issuer, audience, the installation it is bound to, and an issue time not in the future.
/// Expiry is left to <see cref="EntitlementAccessPolicy"/>, which judges it against trusted time.
/// </summary>
public sealed class EntitlementVerifier
{
    /// <summary>
    /// Web defaults match camelCase claim names case-insensitively, and the enum converter lets the
    /// status claim arrive as its name string.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
    private readonly EntitlementVerificationOptions _options;
    private readonly TimeProvider _timeProvider;

    public EntitlementVerifier(EntitlementVerificationOptions options, TimeProvider? timeProvider = null)
    {
        _options = options;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public EntitlementSnapshot Verify(SignedEntitlement entitlement, Guid installationId)
    {
        // The token must have exactly three dot-separated segments: header, payload and signature.
        var parts = entitlement.Jws.Split('.');
        if (parts.Length != 3) throw new EntitlementVerificationException("The entitlement is not a compact signed token.");
        var header = Decode<Header>(parts[0]);
        // The algorithm and key id are checked before any key is imported, so an unknown kid or a
        // non-RS256 header fails without touching RSA.
        if (header.Alg != "RS256" || string.IsNullOrEmpty(header.Kid)
            || !_options.PublicKeysById.TryGetValue(header.Kid, out var publicKey))
            throw new EntitlementVerificationException("The entitlement is signed by an unknown key or algorithm.");

        using (var rsa = RSA.Create())
        {
            // PEM parse failures are rethrown as verification failures, so callers handle a bad
            // configured key like a bad token.
            try { rsa.ImportFromPem(publicKey); }
            catch (Exception exception) when (exception is ArgumentException or CryptographicException)
            { throw new EntitlementVerificationException("The entitlement verification key is invalid."); }
            // A key under 2048 bits is refused even when the signature would verify. The signature
            // covers the exact ASCII text of the first two segments, so a payload re-encoded in
            // any other form fails.
            if (rsa.KeySize < 2048
                || !System.Buffers.Text.Base64Url.IsValid(parts[2])
                || !rsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                    System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new EntitlementVerificationException("The entitlement signature is invalid.");
        }

        // Claims are parsed only after the signature has passed.
        var claims = Decode<Claims>(parts[1]);
        if (claims.Issuer != _options.Issuer || claims.Audience != _options.Audience)
            throw new EntitlementVerificationException("The entitlement was issued for another issuer or audience.");
        // An empty installation id is refused even if the token carries an empty id too.
        if (installationId == Guid.Empty || claims.InstallationId != installationId)
            throw new EntitlementVerificationException("The entitlement belongs to another installation.");
        // Expiry must be strictly after issue, but offline-until may equal it. For example, issued
        // 10:00 and expiring 10:00 fails, while offline-until 10:00 passes.
        if (claims.EntitlementId == Guid.Empty || claims.LicenseId == Guid.Empty
            || !Enum.IsDefined(claims.Status) || claims.ExpiresAtUtc <= claims.IssuedAtUtc || claims.OfflineUntilUtc < claims.IssuedAtUtc)
            throw new EntitlementVerificationException("The entitlement claims are incomplete.");
        // With the default 2-minute skew and a local time of 12:00, an issue time of 12:02 passes
        // and 12:02:01 fails.
        if (claims.IssuedAtUtc > _timeProvider.GetUtcNow() + _options.AllowedClockSkew)
            throw new EntitlementVerificationException("The entitlement was issued in the future.");

        return new EntitlementSnapshot
        {
            EntitlementId = claims.EntitlementId,
            LicenseId = claims.LicenseId,
            InstallationId = claims.InstallationId,
            KeyId = header.Kid,
            Status = claims.Status,
            Features = claims.Features ?? [],
            IssuedAtUtc = claims.IssuedAtUtc,
            ExpiresAtUtc = claims.ExpiresAtUtc,
            OfflineUntilUtc = claims.OfflineUntilUtc,
            PlanId = claims.PlanId,
            PaidThroughUtc = claims.PaidThroughUtc,
        };
    }

    private static T Decode<T>(string part)
    {
        try
        {
            // Invalid base64url and a JSON literal null both end up as the single
            // malformed-entitlement error.
            if (!System.Buffers.Text.Base64Url.IsValid(part)) throw new FormatException();
            return JsonSerializer.Deserialize<T>(System.Buffers.Text.Base64Url.DecodeFromChars(part), Json)
                ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new EntitlementVerificationException("The entitlement is malformed.");
        }
    }

    private sealed record Header(string Alg, string Kid);

    private sealed record Claims(
        string Issuer,
        string Audience,
        Guid EntitlementId,
        Guid LicenseId,
        Guid InstallationId,
        EntitlementAccessStatus Status,
        string[]? Features,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        DateTimeOffset OfflineUntilUtc,
        string? PlanId,
        DateTimeOffset? PaidThroughUtc);
}
