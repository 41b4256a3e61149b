/*
 * Classifies a session's quoted low-high range against the prior completed daily bar as wholly
 * above its high, wholly below its low, or overlapping it. Every outcome is returned with its
 * inputs, including one where the inputs are unusable.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;

/// <summary>
/// Legacy range-gap readout against the prior completed daily bar.
/// A positive result is the remaining distance between the current quoted extreme and
/// the prior completed daily high/low barrier, not the raw spread.
/// </summary>
public sealed record LegacyRangeGapReadout(
    RangeGapState State,
    decimal? RemainingPoints,
    DateOnly? ReferenceDate,
    decimal? PreviousHigh,
    decimal? PreviousLow,
    decimal? SessionHigh,
    decimal? SessionLow)
{
    /// <summary>
    /// Requires all four prices to be positive, with open and close inside the low-high span. A
    /// null bar fails the first test.
    /// </summary>
    public static bool HasValidReference(DailyBarSnapshot? previous)
        => previous is not null
           && previous.Open > 0
           && previous.High > 0
           && previous.Low > 0
           && previous.Close > 0
           && previous.High >= previous.Low
           && previous.Open >= previous.Low && previous.Open <= previous.High
           && previous.Close >= previous.Low && previous.Close <= previous.High;

    public static LegacyRangeGapReadout Calculate(DailyBarSnapshot? previous, decimal? low, decimal? high)
    {
        // Stays Unknown with no remaining distance when the reference bar, either session extreme,
        // or their ordering is unusable.
        var state = RangeGapState.Unknown;
        decimal? remaining = null;

        if (HasValidReference(previous)
            && low is > 0m and var validLow
            && high is > 0m and var validHigh
            && validHigh >= validLow)
        {
            // For example, a prior high of 100 and a session low of 102 give Bullish with 2. Any
            // overlap with the prior range falls through to Filled with 0.
            if (validLow > previous!.High)
            {
                state = RangeGapState.Bullish;
                remaining = validLow - previous.High;
            }
            else if (validHigh < previous.Low)
            {
                state = RangeGapState.Bearish;
                remaining = previous.Low - validHigh;
            }
            else
            {
                state = RangeGapState.Filled;
                remaining = 0m;
            }
        }

        return new LegacyRangeGapReadout(state, remaining, previous?.Date, previous?.High, previous?.Low, high, low);
    }
}
