/*
 * Turns stored liquidity observations for a trade candidate into a readable evidence string and
 * one capacity multiple. Read builds the evidence text first. It returns early with a zero or null
 * multiple when data is missing. Otherwise it compares each of three observed metrics with its
 * AutoTradeSelection threshold, scaled to the budget, and keeps the smallest ratio.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Bounded evidence statement derived from already-stored broker metadata.
/// The gauge is a three-metric capacity ratio, not an execution guarantee.
/// </summary>
public sealed record MarketLiquidityReadout(
    decimal? MinimumMultiple,
    string Evidence)
{
    public static MarketLiquidityReadout Read(AutoTradeCandidateInput input, decimal budget)
    {
        if (input is null || budget <= 0m)
            return new MarketLiquidityReadout(null, "Liquidity observations are not available yet.");

        var liquidity = input.Liquidity;
        var evidence = $"Completed-minute volume: {liquidity.LastCompletedMinuteVolume?.ToString() ?? "unknown"}; " +
            $"positive bars: {liquidity.PositiveBarCount}; " +
            $"mean positive-bar volume: {liquidity.MeanPositiveBarVolume?.ToString() ?? "unknown"}; " +
            $"interval: {liquidity.MeanPositiveBarIntervalSeconds?.ToString() ?? "unknown"} s. " +
            $"Comparison budget: {budget} {input.Instrument.Currency}. Five-second bars, not individual trades.";

        // A zero completed-minute volume gives a 0 gauge at once, before the other metrics are
        // checked, so a dead minute is reported even when mean-bar data is missing.
        if (liquidity.LastCompletedMinuteVolume == 0m)
            return new MarketLiquidityReadout(0m, evidence);

        // Any missing metric, a non-positive interval or a non-positive price gives a null
        // multiple; the interval and price checks also keep the divisions below from dividing by
        // zero.
        if (liquidity.MeanPositiveBarVolume is not { } meanVolume ||
            liquidity.MeanPositiveBarIntervalSeconds is not { } meanInterval ||
            meanInterval <= 0m ||
            liquidity.LastCompletedMinuteVolume is not { } minuteVolume ||
            input.LastPrice <= 0m)
        {
            return new MarketLiquidityReadout(
                null,
                evidence + " More recent observations are needed to measure all three constraints.");
        }

        // With budget 1000 and price 10 the budget buys 100 units, so minuteGauge is minuteVolume
        // times the multiplier divided by 100.
        var thresholds = AutoTradeSelection.RuleThresholds;
        // AutoTradeSelection uses strict >, so the boundary is 1× rather than a
        // synthetic 100% score. Values above 1× expose how much headroom remains.
        var minuteGauge = minuteVolume *
            thresholds.LastCompletedMinuteVolumeMultiplier /
            (budget / input.LastPrice);
        var meanBarGauge = meanVolume *
            input.LastPrice /
            (budget * thresholds.MinimumMeanPositiveBarNotionalMultiplier);
        // Inverted because shorter intervals pass: a mean interval of half the maximum gives 2×.
        var intervalGauge = thresholds.MaximumMeanPositiveBarIntervalSeconds / meanInterval;
        var minimumMultiple = Math.Min(minuteGauge, Math.Min(meanBarGauge, intervalGauge));
        // Negative ratios, possible only from negative inputs, are clamped to 0.
        return new MarketLiquidityReadout(
            Math.Max(0m, minimumMultiple),
            evidence +
            " Gauge = the smallest capacity ratio across minute volume, mean bar volume and bar interval. " +
            "1× is the threshold boundary; strict volume comparisons remain unchanged. Not a historical percentile or a fill guarantee.");
    }
}
