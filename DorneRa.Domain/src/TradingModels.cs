namespace DorneRa.Domain;

/// <summary>
/// Immutable point-in-time snapshot of a realtime 5-second OHLCV+WAP bar.
/// </summary>
public sealed record RealtimeBarSnapshot
{
    /// <summary>
    /// Starts at 1 for every bar built without an explicit value, so a snapshot records which price
    /// policy produced it and bars from different policies can be told apart.
    /// </summary>
    public int PricePolicyVersion { get; init; } = 1;

    /// <summary>
    /// Defaults to Unknown rather than a real source, so a bar whose origin was never set is not
    /// mistaken for one from a named source.
    /// </summary>
    public MarketTradeSource Source { get; init; } = MarketTradeSource.BrokerBars;

    /// <summary>
    /// False by default, so a snapshot counts as a complete bar unless the producer marks it
    /// partial.
    /// </summary>
    public bool IsPartial { get; init; }

    /// <summary>
    /// False by default, so a volume gap is only flagged when the producer sets it; the Volume
    /// value alone does not show a gap.
    /// </summary>
    public bool HasVolumeGap { get; init; }

    /// <summary>Stable instrument key (conId or symbol).</summary>
    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>Bar timestamp in UTC.</summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Open price for the bar.</summary>
    public decimal Open { get; init; }

    /// <summary>High price for the bar.</summary>
    public decimal High { get; init; }

    /// <summary>Low price for the bar.</summary>
    public decimal Low { get; init; }

    /// <summary>Close price for the bar.</summary>
    public decimal Close { get; init; }

    /// <summary>Volume-weighted average price for the bar.</summary>
    public decimal Wap { get; init; }

    /// <summary>Trade volume for the bar.</summary>
    public long Volume { get; init; }

    /// <summary>Number of trades in the bar, if reported (0 if unknown).</summary>
    public int TradeCount { get; init; } = 0;
}

/// <summary>
/// Immutable point-in-time snapshot of a completed historical bar.
/// </summary>
public sealed record HistoricalBarSnapshot
{
    /// <summary>Stable instrument key (conId or symbol).</summary>
    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>Bar timestamp in UTC.</summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Bar size (e.g., <c>1 min</c>, <c>5 mins</c>, <c>1 hour</c>, <c>1 day</c>).</summary>
    public string BarSize { get; init; } = string.Empty;

    /// <summary>What to show (e.g., <c>TRADES</c>, <c>MIDPOINT</c>, <c>BID</c>, <c>ASK</c>).</summary>
    public string WhatToShow { get; init; } = "TRADES";

    /// <summary>Use regular trading hours only.</summary>
    public bool UseRegularTradingHours { get; init; }

    /// <summary>Open price for the bar.</summary>
    public decimal Open { get; init; }

    /// <summary>High price for the bar.</summary>
    public decimal High { get; init; }

    /// <summary>Low price for the bar.</summary>
    public decimal Low { get; init; }

    /// <summary>Close price for the bar.</summary>
    public decimal Close { get; init; }

    /// <summary>Volume-weighted average price for the bar.</summary>
    public decimal Wap { get; init; }

    /// <summary>Trade volume for the bar.</summary>
    public long Volume { get; init; }

    /// <summary>Number of trades in the bar, if reported (0 if unknown).</summary>
    public int TradeCount { get; init; }
}
