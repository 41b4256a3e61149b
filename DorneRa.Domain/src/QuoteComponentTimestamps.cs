namespace DorneRa.Domain;

/// <summary>
/// IBKR timestamps for each quote component. A composite quote-request time is not
/// a substitute for any field being used.
/// </summary>
public sealed record QuoteComponentTimestamps
{
    /// <summary>
    /// Null means the feed never stamped this component, and freshness checks treat null as stale
    /// rather than falling back to another timestamp.
    /// </summary>
    public DateTimeOffset? Bid { get; init; }
    public DateTimeOffset? Ask { get; init; }
    public DateTimeOffset? BidSize { get; init; }
    public DateTimeOffset? AskSize { get; init; }
    public DateTimeOffset? Last { get; init; }
    public DateTimeOffset? LastSize { get; init; }
    public DateTimeOffset? Volume { get; init; }
    public DateTimeOffset? Open { get; init; }
    public DateTimeOffset? SessionHigh { get; init; }
    public DateTimeOffset? SessionLow { get; init; }
    public DateTimeOffset? HaltState { get; init; }
}
