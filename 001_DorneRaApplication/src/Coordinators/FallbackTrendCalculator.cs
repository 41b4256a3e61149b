using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// Trend readings used while no base-100 series is available. Both read the runtime bars, which
/// are held newest first. The instant trend is the percent change over the last minute of bars;
/// the main trend is the percent change since the first bar of the current market date. With a
/// benchmark each reading is the source change less the benchmark change, so zero means parity.
/// </summary>
internal static class FallbackTrendCalculator
{
    private static readonly TimeSpan InstantWindow = TimeSpan.FromMinutes(1);

    internal sealed record Calculation(
        decimal? Instant,
        decimal? Main,
        DateTimeOffset? ExpiresAfterUtc,
        string Status)
    {
        public IReadOnlyList<RelativeStrengthPoint> Points { get; init; } = [];
    }

    /// <summary>
    /// The reading expires one window after the older of the two latest bars; a recompute after
    /// that finds no recent bar and returns null.
    /// </summary>
    internal static (decimal? Instant, DateTimeOffset? ExpiresAfterUtc) ComputeInstantFromOrderedBars(
        InstrumentRuntimeState source, InstrumentRuntimeState? benchmark, DateTimeOffset now)
    {
        var sourceChange = InstantChange(source.Bars, now);
        if (sourceChange is null) return (null, null);
        if (benchmark is null) return (sourceChange.Value.Change, sourceChange.Value.LatestUtc + InstantWindow);
        var benchmarkChange = InstantChange(benchmark.Bars, now);
        if (benchmarkChange is null) return (null, null);
        var older = sourceChange.Value.LatestUtc < benchmarkChange.Value.LatestUtc
            ? sourceChange.Value.LatestUtc : benchmarkChange.Value.LatestUtc;
        return (Math.Round(sourceChange.Value.Change - benchmarkChange.Value.Change, 4), older + InstantWindow);
    }

    /// <summary>
    /// A configured benchmark that is not loaded gives no reading; without a configured benchmark
    /// the instrument's own changes are reported.
    /// </summary>
    internal static Calculation Compute(InstrumentRuntimeState source, InstrumentRuntimeState? benchmark,
        DateTimeOffset now, bool benchmarkConfigured, bool barsLoaded)
    {
        if (!barsLoaded) return new(null, null, null, "Fallback trend: bars loading.");
        if (benchmarkConfigured && benchmark is null)
            return new(null, null, null, "Fallback trend: benchmark not loaded.");
        var (instant, expiry) = ComputeInstantFromOrderedBars(source, benchmark, now);
        var sourceChange = SessionChange(source, now);
        var benchmarkChange = benchmark is null ? 0m : SessionChange(benchmark, now);
        decimal? main = sourceChange is null || benchmarkChange is null
            ? null
            : Math.Round(sourceChange.Value - benchmarkChange.Value, 4);
        var status = main is null
            ? "Fallback trend: awaiting bars of the current session."
            : benchmark is null
                ? "Fallback trend: session change, no benchmark."
                : $"Fallback trend: session change against {benchmark.Instrument.DisplaySymbol}.";
        return new(instant, main, expiry, status);
    }

    /// <summary>
    /// For example a latest close of 101 against a close of 100 one minute earlier gives 1. The
    /// latest bar must lie within one window of now, and an earlier bar must exist.
    /// </summary>
    private static (decimal Change, DateTimeOffset LatestUtc)? InstantChange(
        IReadOnlyList<RealtimeBarSnapshot> bars, DateTimeOffset now)
    {
        RealtimeBarSnapshot? latest = null;
        foreach (var bar in bars)
        {
            if (bar.TimestampUtc > now || bar.Close <= 0) continue;
            if (latest is null)
            {
                if (now - bar.TimestampUtc > InstantWindow) return null;
                latest = bar;
                continue;
            }
            if (latest.TimestampUtc - bar.TimestampUtc >= InstantWindow)
                return (Math.Round((latest.Close / bar.Close - 1m) * 100m, 4), latest.TimestampUtc);
        }
        return null;
    }

    /// <summary>
    /// Percent change from the open of the first bar of the current market date to the latest
    /// close; null when the date has no bar.
    /// </summary>
    private static decimal? SessionChange(InstrumentRuntimeState state, DateTimeOffset now)
    {
        var date = MarketAnalysisService.MarketDate(state.Instrument, now);
        var (start, end) = MarketSessionResolver.GetLocalDateUtcWindow(state.Instrument.TimeZoneId, date);
        RealtimeBarSnapshot? latest = null, first = null;
        foreach (var bar in state.Bars)
        {
            if (bar.TimestampUtc < start) break;
            if (bar.TimestampUtc >= end || bar.TimestampUtc > now || bar.Open <= 0 || bar.Close <= 0) continue;
            latest ??= bar;
            first = bar;
        }
        return latest is null || first is null ? null : Math.Round((latest.Close / first.Open - 1m) * 100m, 4);
    }
}
