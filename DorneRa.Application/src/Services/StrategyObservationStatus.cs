/*
 * Why strategy observation was interrupted, with None for no interruption. Also names the phases
 * an observation can be in, from NotStarted to Stopped.
 */
namespace DorneRa.Application.Services;

public enum StrategyObservationInterruptionKind
{
    None,
    ConnectionLost,
    AccountUnavailable,
    AccountSnapshotStale,
    AccountRiskUnknown,
    LossLimitReached,
    MarketQuotesStale,
}

public enum StrategyObservationLifecyclePhase
{
    NotStarted,
    Preparing,
    Preloading,
    Ready,
    Active,
    EntriesSuspended,
    RecoveryRequired,
    Error,
    Stopped,
}
