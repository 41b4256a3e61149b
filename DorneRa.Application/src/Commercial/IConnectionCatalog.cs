using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

/// <summary>
/// Optional commercial synchronization feature. Local connection profiles remain
/// the complete product and all mutations stay local when this is absent, disabled,
/// or unavailable.
/// </summary>
public interface IConnectionCatalog
{
    /// <summary>
    /// Names of profiles left in conflict after synchronization.
    /// </summary>
    IReadOnlyList<string> ConflictingProfileNames { get; }
    /// <summary>
    /// Raised with the full profile list each time the profiles change.
    /// </summary>
    event Action<IReadOnlyList<BrokerConnectionProfile>> ProfilesChanged;
    /// <summary>
    /// Deferred means synchronization will be retried later; Conflict means the profiles diverged.
    /// </summary>
    event Action<ConnectionCatalogFailure> SynchronizationFailed;
    /// <summary>
    /// Legacy profiles are passed in so they can be merged into the local set.
    /// </summary>
    Task<IReadOnlyList<BrokerConnectionProfile>> LoadLocalAsync(
        IReadOnlyList<BrokerConnectionProfile> legacyProfiles,
        CancellationToken cancellationToken = default);
    Task SaveLocalAsync(
        IReadOnlyList<BrokerConnectionProfile> profiles,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// When synchronization fails, local profiles remain usable.
    /// </summary>
    Task SynchronizeAsync(CancellationToken cancellationToken = default);
}

public enum ConnectionCatalogFailure
{
    Deferred,
    Conflict,
}
