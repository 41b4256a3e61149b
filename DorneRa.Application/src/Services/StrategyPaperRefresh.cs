using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Checks that one strategy paper record uses only the refresh phases and evidence its mandate's
/// refresh mode allows: refreshes need a refresh mode, idle refreshes and a resume boundary need
/// the periodic mode, and a completed refresh carries evidence requested no later than the record.
/// </summary>
public static class StrategyPaperRefresh
{
    public static void Validate(StrategyPaperProgress progress)
    {
        var mode = progress.Mandate.RefreshMode;
        var periodic = mode == StrategyPaperRefreshMode.OwnedSnapshotsPeriodicV2;
        var refresh = progress.Outcome is StrategyPaperOutcome.RefreshStarted or StrategyPaperOutcome.RefreshCompleted;
        var idle = progress.Outcome is StrategyPaperOutcome.IdleRefreshStarted or StrategyPaperOutcome.IdleRefreshCompleted;
        if ((refresh || progress.Refresh is not null) && mode is null ||
            (idle || progress.IdleRefresh is not null || progress.ResumeAfterUtc is not null) && !periodic)
            throw new InvalidDataException("The paper mandate's refresh mode does not allow this snapshot phase.");
        if (progress.Outcome == StrategyPaperOutcome.RefreshCompleted && progress.Refresh is null ||
            progress.Outcome == StrategyPaperOutcome.IdleRefreshCompleted && progress.IdleRefresh is null ||
            progress.Refresh?.RequestedAtUtc > progress.UpdatedAtUtc ||
            progress.IdleRefresh?.RequestedAtUtc > progress.UpdatedAtUtc)
            throw new InvalidDataException("A completed snapshot refresh needs its request evidence, made before the record.");
    }
}
