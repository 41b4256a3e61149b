/*
 * Remote store of strategy profiles keyed by Guid. It lists all entries, puts a named JSON
 * profile, or deletes one. Put and delete each carry the revision the caller expects.
 */
using System.Text.Json;

namespace DorneRa.Application.Commercial;

/// <summary>Commercial-only remote synchronization for the authenticated strategy profile set.</summary>
public interface IStrategyProfileCloud
{
    Task<IReadOnlyList<CloudStrategyProfileEntry>> ListAsync(CancellationToken cancellationToken = default);
    Task<CloudStrategyProfileEntry> PutAsync(Guid id, string name, JsonElement profile, long expectedRevision, CancellationToken cancellationToken = default);
    Task<CloudStrategyProfileEntry> DeleteAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default);
}
