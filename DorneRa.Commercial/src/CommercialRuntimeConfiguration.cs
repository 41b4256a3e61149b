/*
 * Validates a commercial runtime configuration and builds the entitlement service and
 * account-settings client from it. Validate checks the API URL, then issuer and audience, then the
 * keyring, and returns the first user-facing message or null. The development-disabled mode skips
 * every check. Both factory methods call Validate first and throw InvalidOperationException on any
 * message or when the mode is not Enforced, so a disabled configuration never yields a client.
 */
using System.Net.Http;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>Creates commercial clients from one validated runtime configuration.</summary>
public sealed record CommercialRuntimeConfiguration
{
    /// <summary>Runtime enforcement mode.</summary>
    public required CommercialGateMode Mode { get; init; }

    /// <summary>Trusted HTTPS API base URL.</summary>
    public required Uri ApiBaseUri { get; init; }

    /// <summary>Trusted entitlement issuer.</summary>
    public required string Issuer { get; init; }

    /// <summary>Trusted entitlement audience.</summary>
    public required string Audience { get; init; }

    /// <summary>Public PEM verification keys by immutable key identifier.</summary>
    public required IReadOnlyDictionary<string, string> PublicKeysById { get; init; }

    /// <summary>Returns a user-safe configuration error, or <see langword="null"/> when valid.</summary>
    public string? Validate()
    {
        if (Mode == CommercialGateMode.DevelopmentDisabled)
        {
            return null;
        }

        if (ApiBaseUri is null || !ApiBaseUri.IsAbsoluteUri ||
            ApiBaseUri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(ApiBaseUri.UserInfo))
        {
            return "Commercial enforcement requires an absolute HTTPS API URL without embedded credentials.";
        }

        if (string.IsNullOrWhiteSpace(Issuer) || string.IsNullOrWhiteSpace(Audience))
        {
            return "Commercial enforcement requires the entitlement issuer and audience.";
        }

        // Fails on an empty keyring, on any entry whose id or PEM text is blank, and on any value
        // containing the private-key PEM label.
        if (PublicKeysById.Count == 0 || PublicKeysById.Any(static item =>
                string.IsNullOrWhiteSpace(item.Key) ||
                string.IsNullOrWhiteSpace(item.Value) ||
                item.Value.Contains("PRIVATE KEY", StringComparison.Ordinal)))
        {
            return "Commercial enforcement requires a reviewed public entitlement keyring and forbids private keys.";
        }

        // Each key must import as RSA PEM and be at least 2048 bits, so a 1024-bit key returns the
        // size message. Import failures that raise ArgumentException or CryptographicException
        // become the generic invalid-key message instead of propagating.
        foreach (var key in PublicKeysById.Values)
        {
            try
            {
                using var rsa = System.Security.Cryptography.RSA.Create();
                rsa.ImportFromPem(key);
                if (rsa.KeySize < 2048)
                {
                    return "Commercial enforcement requires RSA public keys of at least 2048 bits.";
                }
            }
            catch (Exception exception) when (exception is ArgumentException or System.Security.Cryptography.CryptographicException)
            {
                return "Commercial enforcement contains an invalid entitlement public key.";
            }
        }

        return null;
    }

    /// <summary>Constructs the entitlement service when the configuration is valid.</summary>
    public IEntitlementService CreateService(
        HttpClient httpClient,
        string applicationDataDirectory,
        TimeProvider? timeProvider = null)
    {
        var validationError = Validate();
        if (validationError is not null)
        {
            throw new InvalidOperationException(validationError);
        }

        // Validate returns null for DevelopmentDisabled, so this second check is what stops a
        // disabled configuration from building a service.
        if (Mode != CommercialGateMode.Enforced)
        {
            throw new InvalidOperationException("The disabled commercial mode does not create an entitlement service.");
        }

        var apiClient = new CommercialApiClient(httpClient, new CommercialApiOptions
        {
            BaseUri = ApiBaseUri,
        });
        var credentialStore = PlatformInstallationCredentialStore.CreateDefault(applicationDataDirectory);
        var verifier = new EntitlementVerifier(new EntitlementVerificationOptions
        {
            Issuer = Issuer,
            Audience = Audience,
            PublicKeysById = PublicKeysById,
        }, timeProvider);

        // The time provider, which may be null, goes to both the verifier and the service.
        return new EntitlementService(apiClient, credentialStore, verifier, timeProvider);
    }

    /// <summary>Constructs the account-settings client when enforcement is enabled.</summary>
    public ICloudSettingsClient CreateSettingsClient(
        HttpClient httpClient,
        string applicationDataDirectory)
    {
        var validationError = Validate();
        // Validation and mode failures share one throw. The ?? operator reports the validation
        // message first and uses the mode message only when validation passed.
        if (validationError is not null || Mode != CommercialGateMode.Enforced)
        {
            throw new InvalidOperationException(validationError ?? "The disabled commercial mode does not create a settings client.");
        }

        // The credential store is built again from the given directory. The settings client does
        // not share the service's store instance.
        return new CommercialSettingsApiClient(
            httpClient,
            new CommercialApiOptions { BaseUri = ApiBaseUri },
            PlatformInstallationCredentialStore.CreateDefault(applicationDataDirectory),
            false);
    }
}
