/*
 * Remote store of workspace presets keyed by string id. It lists all entries, puts a named JSON
 * preset, or deletes one. Put and delete each carry the revision the caller expects.
 */
using System.Text.Json;

namespace DorneRa.Application.Commercial;

/// <summary>Commercial-only remote synchronization for the authenticated workspace preset set.</summary>
public interface IWorkspacePresetCloud
{
    Task<IReadOnlyList<CloudWorkspacePresetEntry>> ListAsync(CancellationToken cancellationToken = default);
    Task<CloudWorkspacePresetEntry> PutAsync(string id, string name, JsonElement preset, long expectedRevision, CancellationToken cancellationToken = default);
    Task<CloudWorkspacePresetEntry> DeleteAsync(string id, long expectedRevision, CancellationToken cancellationToken = default);
}
