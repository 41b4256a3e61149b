namespace DorneRa.Domain;

/// <summary>
/// Records which broker facility produced a normalized executed trade.
/// </summary>
public enum MarketTradeSource
{
    /// <summary>
    /// Mixed records a trade normalized from more than one facility, so it does not name a single
    /// source.
    /// </summary>
    BrokerBars,
    RtVolume,
    AllLast,
    HistoricalTicks,
    Mixed,
    Last,
    RtTradeVolume
}
