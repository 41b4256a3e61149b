/*
 * Storage contract for the session desk. One session plan document is loaded and saved whole.
 * Session occurrences are claimed, completed and listed. Desk events are appended and searched by
 * text and an optional category. Workspace presets are listed, saved and deleted by id. List reads
 * are capped by a limit, 200 runs or 500 events by default.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface ISessionPlanStore
{
    Task<SessionPlanDocument> LoadPlanAsync(CancellationToken cancellationToken = default);
    Task SavePlanAsync(SessionPlanDocument plan, CancellationToken cancellationToken = default);
    Task<bool> TryClaimAsync(SessionOccurrence occurrence, CancellationToken cancellationToken = default);
    Task CompleteAsync(SessionOccurrence occurrence, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SessionOccurrence>> ReadRunsAsync(int limit = 200, CancellationToken cancellationToken = default);
    Task AppendEventAsync(DeskEvent item, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DeskEvent>> ReadEventsAsync(
        string search = "",
        DeskEventCategory? category = null,
        int limit = 500,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkspacePreset>> ReadPresetsAsync(CancellationToken cancellationToken = default);
    Task SavePresetAsync(WorkspacePreset preset, CancellationToken cancellationToken = default);
    Task DeletePresetAsync(string id, CancellationToken cancellationToken = default);
}
