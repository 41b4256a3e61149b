using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// A local valuation of one position from the last price: the price and multiplier used, the
/// resulting market value and P&amp;L against average cost (null when no fresh estimate exists), and
/// why.
/// </summary>
public sealed record PositionEstimate(
    AccountPosition Position,
    decimal? Price,
    decimal? Multiplier,
    decimal? MarketValue,
    decimal? UnrealizedPnl,
    string Currency,
    string Message)
{
    public DateTimeOffset? PriceTimestampUtc { get; init; }
}
