namespace DorneRa.Domain;

/// <summary>
/// Completed one-minute bucket of TRADES bars.
/// </summary>
public sealed record Base100OneMinuteBar
{
    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>
    /// Holds the same instant in UTC, separate from the exchange-local MarketTimestamp.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; }

    public DateTimeOffset MarketTimestamp { get; init; }

    public decimal Open { get; init; }

    public decimal High { get; init; }

    public decimal Low { get; init; }

    public decimal Close { get; init; }

    /// <summary>
    /// This is the price that Base 100 normalization divides by the anchor average, not Open or
    /// Close.
    /// </summary>
    public decimal AveragePrice { get; init; }

    public long Volume { get; init; }

    /// <summary>
    /// Counts trades, while Volume counts the quantity traded.
    /// </summary>
    public int TradeCount { get; init; }

    /// <summary>
    /// Number of source bars contributing to this one-minute observation.
    /// </summary>
    public int SourceBarCount { get; init; }
}
