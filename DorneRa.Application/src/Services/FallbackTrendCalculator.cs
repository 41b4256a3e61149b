using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Relative trend of an instrument against its benchmark from their five-second bars, used where
/// the base-100 anchor is unavailable. The main trend rebases both instruments on their first
/// common bar of the market date (base 100) and takes the gap between them; the instant trend is
/// the gap between their last bar-to-bar changes and expires with the bar heartbeat.
/// </summary>
public static class FallbackTrendCalculator
{
    public sealed record Calculation(
        decimal? Instant,
        decimal? Main,
        IReadOnlyList<RelativeStrengthPoint> Points,
        string Status,
        DateTimeOffset? ExpiresAfterUtc);

    /// <summary>
    /// Example: closes 100 then 101 against a benchmark at 50 then 50 give an instant trend of 1.
    /// Bars older than the heartbeat give no reading and no expiry.
    /// </summary>
    public static (decimal? Instant, DateTimeOffset? ExpiresAfterUtc) ComputeInstantFromOrderedBars(
        InstrumentRuntimeState state, InstrumentRuntimeState benchmark, DateTimeOffset now)
    {
        var common = CommonBars(state, benchmark, now);
        if (common.Length < 2) return (null, null);
        var (source, other) = common[^1];
        var (sourcePrevious, otherPrevious) = common[^2];
        var expiry = source.TimestampUtc + QuoteFreshness.BarHeartbeatAge;
        if (now > expiry) return (null, null);
        return ((source.Close / sourcePrevious.Close - other.Close / otherPrevious.Close) * 100m, expiry);
    }

    public static Calculation Compute(InstrumentRuntimeState state, InstrumentRuntimeState? benchmark, DateTimeOffset now,
        bool benchmarkConfigured, bool barsLoaded)
    {
        if (!benchmarkConfigured) return new(null, null, [], "No benchmark is configured.", null);
        if (benchmark is null) return new(null, null, [], "The benchmark instrument is not loaded.", null);
        if (!barsLoaded) return new(null, null, [], "Bars are still loading.", null);
        var common = CommonBars(state, benchmark, now);
        if (common.Length == 0) return new(null, null, [], "No common five-second bar with the benchmark on this market date.", null);
        var (sourceBase, otherBase) = common[0];
        var anchorId = $"fallback:{MarketAnalysisService.MarketDate(state.Instrument, now):yyyy-MM-dd}";
        var points = new List<RelativeStrengthPoint>();
        decimal? high = null, low = null;
        foreach (var (source, other) in common)
        {
            var sourceBase100 = source.Close / sourceBase.Close * 100m;
            var otherBase100 = other.Close / otherBase.Close * 100m;
            var delta = sourceBase100 - otherBase100;
            // The first point only seeds the extremes; later points flag strictly new ones.
            var isHigh = high is not null && delta > high;
            var isLow = low is not null && delta < low;
            high = high is null || delta > high ? delta : high;
            low = low is null || delta < low ? delta : low;
            points.Add(new()
            {
                SourceInstrumentKey = state.Instrument.StableKey,
                BenchmarkInstrumentKey = benchmark.Instrument.StableKey,
                AnchorId = anchorId,
                TimestampUtc = source.TimestampUtc,
                MarketTimestamp = source.TimestampUtc,
                SourceBase100 = sourceBase100,
                BenchmarkBase100 = otherBase100,
                Delta = delta,
                IsDeltaHigh = isHigh,
                IsDeltaLow = isLow
            });
        }
        var (instant, expiry) = ComputeInstantFromOrderedBars(state, benchmark, now);
        return new(instant, points[^1].Delta, points, "Fallback trend rebased on the first common bar of the market date.", expiry);
    }

    /// <summary>
    /// Eligible bars with a positive close, stamped by now on the source's market date, that both
    /// instruments have at the same timestamp, oldest first.
    /// </summary>
    private static (RealtimeBarSnapshot Source, RealtimeBarSnapshot Benchmark)[] CommonBars(
        InstrumentRuntimeState state, InstrumentRuntimeState benchmark, DateTimeOffset now)
    {
        var date = MarketAnalysisService.MarketDate(state.Instrument, now);
        IEnumerable<RealtimeBarSnapshot> Usable(InstrumentRuntimeState item) => item.Bars.Where(bar =>
            bar.Close > 0m && bar.TimestampUtc <= now && TradePricePolicy.IsEligible(bar) &&
            MarketAnalysisService.MarketDate(state.Instrument, bar.TimestampUtc) == date);
        var others = Usable(benchmark).GroupBy(bar => bar.TimestampUtc).ToDictionary(group => group.Key, group => group.First());
        return Usable(state).GroupBy(bar => bar.TimestampUtc).Select(group => group.First())
            .Where(bar => others.ContainsKey(bar.TimestampUtc))
            .OrderBy(bar => bar.TimestampUtc)
            .Select(bar => (bar, others[bar.TimestampUtc]))
            .ToArray();
    }
}
