/*
 * Pairs one instrument's anchor-normalized value with its raw average price and the anchor it was
 * normalized against.
 */
namespace DorneRa.Domain;

/// <summary>
/// Anchor-normalized observation:
/// <c>Value = AveragePrice / AverageAtAnchor * 100</c>.
/// </summary>
public sealed record Base100SeriesPoint
{
    public string InstrumentKey { get; init; } = string.Empty;

    public string AnchorId { get; init; } = string.Empty;

    public DateTimeOffset TimestampUtc { get; init; }

    public DateTimeOffset MarketTimestamp { get; init; }

    public decimal AveragePrice { get; init; }

    /// <summary>
    /// For example, an average price of 52.5 against an anchor average of 50 gives 105.
    /// </summary>
    public decimal Value { get; init; }
}
