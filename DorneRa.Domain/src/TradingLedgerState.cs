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
    Historical,
    /// <summary>The last received data may be outdated; only a new start brings it back.</summary>
    Stale,
    /// <summary>Built from local records before any broker snapshot confirms it.</summary>
    Unverified
}
