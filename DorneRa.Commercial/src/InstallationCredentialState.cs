namespace DorneRa.Commercial;

/// <summary>
/// The one secret kept in the platform credential store. InstallationId is empty and the token
/// blank until registration succeeds; the raw DeviceKey never leaves this record.
/// </summary>
public sealed record InstallationCredentialState
{
    public required Guid InstallationId { get; init; }
    public required string InstallationToken { get; init; }
    /// <summary>Raw device key made by <see cref="DeviceKeyDerivation.CreateRawKey"/>.</summary>
    public required string DeviceKey { get; init; }
    /// <summary>The last signed entitlement that passed verification, re-verified on each use.</summary>
    public SignedEntitlement? CachedEntitlement { get; init; }
    /// <summary>Anti-rollback high-water mark: it only moves forward.</summary>
    public required DateTimeOffset HighestTrustedTimeUtc { get; init; }
}
