namespace DorneRa.Domain;

/// <summary>
/// States in the independent paper firm-time close classifier. It is scheduling
/// and terminal-state evidence only: no value authorizes a repeat submission.
/// </summary>
public enum ScheduledClosePhase
{
    /// <summary>
    /// Phases follow the close sequence: cancellation before liquidation, then Closed.
    /// </summary>
    Occurrence,
    CancellationPrepared,
    CancellationObserved,
    LiquidationPrepared,
    LiquidationObserved,
    Closed
}
