namespace DorneRa.Domain;

/// <summary>
/// The evolution of a fixed-period range-gap level --- a ceiling (<see
/// cref="Bullish"/>) or floor (<see cref="Bearish"/>) that the market opens clear of. Neither
/// bound reaches any bar's range, open or close: the market left ground that was never traded,
/// and fills it later.
/// </summary>
/// <remarks>
/// Three states, not four: the shared lifecycle never waits for "close beyond it" because, via
/// <see cref="DailyMarketMetricsService"/>, a gap-opening bar's own extreme is
/// the gap's ceiling/floor, recorded exactly when the gap forms --- so the gap never observes
/// itself. Filling is
/// terminal and one-way: once a later period's range overlaps down to the level, the price has
/// found that ground.
/// </remarks>
public enum RangeGapState
{
    /// <summary>
    /// Unknown is the default. Filled is terminal, so no transition leads back to Bullish or
    /// Bearish.
    /// </summary>
    Unknown,
    Bullish,
    Bearish,
    Filled,
}
