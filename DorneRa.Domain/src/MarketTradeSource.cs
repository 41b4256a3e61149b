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
    RtTradeVolume,
    /// <summary>A bar made by the workstation itself rather than by a broker facility.</summary>
    Synthetic,
    /// <summary>A bar built from the bid/ask midpoint, as for an index; no trade behind it.</summary>
    Midpoint,
    /// <summary>No facility feeds the transaction lane while its subscription is pending.</summary>
    Unavailable
}
