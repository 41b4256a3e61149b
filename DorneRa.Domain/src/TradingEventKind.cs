namespace DorneRa.Domain;

/// <summary>
/// Capture is last; new kinds should be appended so stored ordinals keep their meaning.
/// </summary>
public enum TradingEventKind
{
    SnapshotStarted,
    OpenOrder,
    OrderStatus,
    Execution,
    Commission,
    OpenOrdersComplete,
    ExecutionsComplete,
    CompletedOrdersComplete,
    Invalidated,
    Error,
    OrderIntentChanged,
    OrderCancellationChanged,
    OrderAmendmentChanged,
    OrderRiskRejected,
    OrderLiquidationChanged,
    OrderProtectionChanged,
    ScheduledCloseChanged,
    StrategyPaperChanged,
    OrderAmendmentRiskChecked,
    /// <summary>
    /// Durable capture failure that must not be confused with an ordinary broker error.
    /// No broker request originates from the recorder.
    /// </summary>
    Capture
}
