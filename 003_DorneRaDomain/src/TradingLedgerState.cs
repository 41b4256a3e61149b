namespace DorneRa.Domain;

/// <summary>
/// UI-facing lifecycle of order and execution reconstruction.
/// </summary>
public enum TradingLedgerState
{
    /// <summary>
    /// Mirrors PortfolioState member for member, so keep the two aligned.
    /// </summary>
    Empty,
    Loading,
    Ready,
    Unavailable,
    Faulted,
    Historical
}
