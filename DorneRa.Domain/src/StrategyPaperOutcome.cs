namespace DorneRa.Domain;

/// <summary>
/// Explains one terminal strategy-paper evaluation pass. No value is broker evidence.
/// </summary>
public enum StrategyPaperOutcome
{
    /// <summary>
    /// Refresh and combined-batch outcomes come in start and completion pairs.
    /// </summary>
    Activated,
    Skipped,
    AttemptClaimed,
    Prepared,
    Submitted,
    Stopped,
    Completed,
    Faulted,
    RefreshStarted,
    RefreshCompleted,
    IdleRefreshStarted,
    IdleRefreshCompleted,
    CombinedBatchStarted,
    CombinedMemberSkipped,
    CombinedBatchCompleted
}
