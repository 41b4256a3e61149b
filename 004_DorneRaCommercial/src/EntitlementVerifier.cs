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
