namespace DorneRa.Domain;

/// <summary>
/// New kinds are appended after Capture so replayed ordinals stay stable.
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
    Capture,
    /// <summary>No kind; a cloud row without one is refused.</summary>
    None,
    /// <summary>Connection or feed status of the session; no market data.</summary>
    Status,
    /// <summary>Trading hours of an instrument; a change starts a new session.</summary>
    TradingHours,
    /// <summary>Symbol search samples; no market data.</summary>
    SymbolSamples
}
