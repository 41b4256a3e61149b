namespace DorneRa.Domain;

/// <summary>
/// Capture is last; new kinds should be appended so replayed ordinals stay stable.
/// </summary>
public enum ReplayEventKind
{
    Instrument,
    Quote,
    RealtimeBar,
    HistoricalRealtimeBar,
    HistoricalBar,
    DailyBar,
    TradePrint,
    MarketDepth,
    Portfolio,
    Trading,
    /// <summary>
    /// Durable capture lifecycle or queue overflow marker. The marker is diagnostic evidence and
    /// deliberately leaves the broker channel ordered state unchanged.
    /// </summary>
    Capture
}
