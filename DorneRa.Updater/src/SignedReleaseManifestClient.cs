/*
 * Downloads a signature envelope over HTTPS and checks its key, hash and RS256 signature against
 * the configured keys. Only after that does it read the manifest text inside the envelope and pick
 * this platform's artifacts. Every refusal surfaces as an UpdateSecurityException, except an
 * unparsable version, and nothing is returned unless all checks pass in order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Updates;

namespace DorneRa.Updater;

/// <summary>
/// The part of a signed product manifest that this installation may use: its platform's feed and
/// full packages, keyed by file name.
/// </summary>
internal sealed record VerifiedRelease(
    string Version,
    DesktopUpdateChannel Channel,
    string RuntimeIdentifier,
    string UpdateChannel,
    ProductArtifact Feed,
    IReadOnlyDictionary<string, ProductArtifact> Packages);

/// <summary>
/// Reads the channel's <see cref="SignatureEnvelope"/> and accepts its manifest only when the
/// SHA-256 matches and an RS256 signature by a configured key covers the manifest text.
/// </summary>
internal sealed class SignedReleaseManifestClient(HttpClient httpClient)
{
    /// <summary>
    /// Caps the envelope body at one mebibyte, checked against both the declared length and the
    /// buffered bytes.
    /// </summary>
    private const int MaximumEnvelopeBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<VerifiedRelease> GetVerifiedAsync(DesktopUpdateConfiguration configuration, CancellationToken cancellationToken)
    {
        RequireHttps(configuration.ManifestUri);
        using var response = await httpClient.GetAsync(configuration.ManifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumEnvelopeBytes)
            throw new UpdateSecurityException("The signed release manifest is too large.");
        // Buffering with a limit fails when the body grows past the cap, which also covers
        // responses that declare no length; this happens before any JSON is parsed.
        await response.Content.LoadIntoBufferAsync(MaximumEnvelopeBytes, cancellationToken);
        var envelope = Read<SignatureEnvelope>(await response.Content.ReadAsByteArrayAsync(cancellationToken));

        // Only schema 1 and RS256 pass, and the key id must name one of the configured PEM keys.
        if (envelope.SchemaVersion != 1 || envelope.Algorithm != "RS256"
            || !configuration.PublicKeysById.TryGetValue(envelope.KeyId ?? "", out var publicKey))
            throw new UpdateSecurityException("The release manifest is signed by an unknown key or algorithm.");
        // The hash and the signature both cover the UTF-8 bytes of the manifest string, and the
        // manifest is later parsed from these same bytes.
        var manifestBytes = Encoding.UTF8.GetBytes(envelope.Manifest ?? "");
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(manifestBytes)), envelope.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateSecurityException("The release manifest does not match its SHA-256.");
        using (var rsa = RSA.Create())
        {
            // A 1024-byte buffer holds signatures of keys up to 8192 bits; a longer decoded
            // signature makes TryFromBase64String fail, and the manifest is refused.
            var signature = new byte[1024];
            try { rsa.ImportFromPem(publicKey); }
            catch (Exception exception) when (exception is ArgumentException or CryptographicException)
            { throw new UpdateSecurityException("The release manifest key is invalid."); }
            // Keys under 2048 bits are refused before verification; only the decoded length of the
            // buffer is verified, and PKCS#1 v1.5 padding with SHA-256 is what RS256 names.
            if (rsa.KeySize < 2048 || !Convert.TryFromBase64String(envelope.Signature ?? "", signature, out var length)
                || !rsa.VerifyData(manifestBytes, signature.AsSpan(0, length), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new UpdateSecurityException("The release manifest signature is invalid.");
        }

        var manifest = Read<ProductManifest>(manifestBytes);
        if (manifest.SchemaVersion != 1 || manifest.Product != configuration.ProductName
            || !string.Equals(manifest.Channel, configuration.Channel.ToString(), StringComparison.OrdinalIgnoreCase))
            throw new UpdateSecurityException("The release manifest is for another product or channel.");
        // Parse throws FormatException for a version that is not major.minor.patch.
        ReleaseVersion.Parse(manifest.Version);
        // At most one platform entry may match the runtime identifier; SingleOrDefault throws
        // InvalidOperationException when two match.
        var platform = manifest.Platforms?.SingleOrDefault(p => p.Rid == configuration.RuntimeIdentifier)
            ?? throw new UpdateSecurityException("The release manifest has no build for this platform.");
        var artifacts = platform.Artifacts ?? [];
        var feeds = artifacts.Where(a => a.Kind == "feed").ToArray();
        var packages = artifacts.Where(a => a.Kind == "full").ToArray();
        // A platform entry needs an update channel, exactly one feed, at least one full package,
        // well-formed artifacts, and package file names that differ even when case is ignored.
        if (string.IsNullOrWhiteSpace(platform.UpdateChannel) || feeds.Length != 1 || packages.Length == 0
            || !feeds.Concat(packages).All(IsWellFormed)
            || packages.DistinctBy(a => a.FileName, StringComparer.OrdinalIgnoreCase).Count() != packages.Length)
            throw new UpdateSecurityException("The release manifest's platform entry is incomplete.");
        // The file names were checked unique ignoring case, so the ordinal dictionary never meets
        // a duplicate key.
        return new(manifest.Version, configuration.Channel, platform.Rid, platform.UpdateChannel, feeds[0],
            packages.ToDictionary(a => a.FileName, StringComparer.Ordinal));
    }

    private static bool IsWellFormed(ProductArtifact artifact)
    {
        try { RequireHttps(artifact.Url); }
        catch (UpdateSecurityException) { return false; }
        // The file name must be a bare name with no directory part; the size must be positive and
        // the hash exactly 64 hex digits.
        return !string.IsNullOrEmpty(artifact.FileName) && Path.GetFileName(artifact.FileName) == artifact.FileName
            && artifact.Size > 0 && artifact.Sha256 is { Length: 64 } hash && hash.All(char.IsAsciiHexDigit);
    }

    internal static void RequireHttps(Uri? uri)
    {
        // Relative addresses, other schemes and addresses with user information are refused.
        if (uri is not { IsAbsoluteUri: true } || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new UpdateSecurityException("Update addresses must be HTTPS without embedded credentials.");
    }

    private static T Read<T>(byte[] json)
    {
        // A null result, as from a JSON null document, becomes a JsonException, so it is reported
        // the same way as malformed JSON.
        try { return JsonSerializer.Deserialize<T>(json, Json) ?? throw new JsonException("Empty document."); }
        catch (JsonException) { throw new UpdateSecurityException("The signed release manifest is malformed."); }
    }
}
