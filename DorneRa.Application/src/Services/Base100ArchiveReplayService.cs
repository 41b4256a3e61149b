/*
 * Recomputes Base100 and relative strength series for one market date from archived bars. Each
 * replay reads the whole day of bars for every instrument involved into memory, passes them to the
 * calculator, then trims the resulting points to an optional time range. Apart from its reader and
 * calculator, the service keeps no state between calls.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class Base100ArchiveReplayService
{
    private readonly IMarketDataArchiveReader archiveReader;
    private readonly Base100RelativeStrengthCalculator calculator;

    public Base100ArchiveReplayService(
        IMarketDataArchiveReader archiveReader,
        Base100RelativeStrengthCalculator? calculator = null)
    {
        this.archiveReader = archiveReader;
        // Without an injected calculator, a default instance is created, so the service can be
        // built from the archive reader alone.
        this.calculator = calculator ?? new Base100RelativeStrengthCalculator();
    }

    public async ValueTask<Base100Series> ReplayBase100SeriesAsync(
        DateOnly marketDate,
        string instrumentKey,
        Base100Anchor anchor,
        DateTimeOffset? outputFromUtc = null,
        DateTimeOffset? outputToUtc = null,
        CancellationToken cancellationToken = default)
    {
        var dailyBars = await ReadDailyBarsAsync(marketDate, instrumentKey, cancellationToken);
        var series = calculator.ComputeBase100Series(dailyBars, anchor, marketDate);
        return FilterSeries(series, outputFromUtc, outputToUtc);
    }

    public async ValueTask<RelativeStrengthSeries> ReplayRelativeStrengthAsync(
        DateOnly marketDate,
        string sourceInstrumentKey,
        string benchmarkInstrumentKey,
        Base100Anchor anchor,
        DateTimeOffset? outputFromUtc = null,
        DateTimeOffset? outputToUtc = null,
        CancellationToken cancellationToken = default)
    {
        var sourceBars = await ReadDailyBarsAsync(marketDate, sourceInstrumentKey, cancellationToken);
        // The two reads run one after the other; the benchmark read starts only after the source
        // list is complete.
        var benchmarkBars = await ReadDailyBarsAsync(marketDate, benchmarkInstrumentKey, cancellationToken);
        var series = calculator.ComputeRelativeStrength(sourceBars, benchmarkBars, anchor, marketDate);
        return FilterSeries(series, outputFromUtc, outputToUtc);
    }

    private async ValueTask<IReadOnlyList<RealtimeBarSnapshot>> ReadDailyBarsAsync(
        DateOnly marketDate,
        string instrumentKey,
        CancellationToken cancellationToken)
    {
        var bars = new List<RealtimeBarSnapshot>();
        // The archive stream is fully buffered because the calculator takes a list rather than a
        // stream; the cancellation token is passed on to the reader.
        await foreach (var bar in archiveReader.ReadRealtimeBarsAsync(
            marketDate,
            instrumentKey,
            cancellationToken: cancellationToken))
        {
            bars.Add(bar);
        }

        return bars;
    }

    private static Base100Series FilterSeries(
        Base100Series series,
        DateTimeOffset? outputFromUtc,
        DateTimeOffset? outputToUtc)
    {
        // With neither bound set, the calculator's series is returned as is, without a copy.
        if (!outputFromUtc.HasValue && !outputToUtc.HasValue)
        {
            return series;
        }

        var points = series.Points
            .Where(point => IsInRange(point.TimestampUtc, outputFromUtc, outputToUtc))
            .ToArray();
        // The with expression keeps every other property of the series and replaces only its
        // points.
        return series with { Points = points };
    }

    private static RelativeStrengthSeries FilterSeries(
        RelativeStrengthSeries series,
        DateTimeOffset? outputFromUtc,
        DateTimeOffset? outputToUtc)
    {
        if (!outputFromUtc.HasValue && !outputToUtc.HasValue)
        {
            return series;
        }

        var points = series.Points
            .Where(point => IsInRange(point.TimestampUtc, outputFromUtc, outputToUtc))
            .ToArray();
        return series with { Points = points };
    }

    /// <summary>
    /// Both bounds are inclusive and either may be absent; with a range from 09:30 to 10:00, points
    /// at exactly 09:30 and at exactly 10:00 are both kept.
    /// </summary>
    private static bool IsInRange(
        DateTimeOffset timestampUtc,
        DateTimeOffset? outputFromUtc,
        DateTimeOffset? outputToUtc)
        => (!outputFromUtc.HasValue || timestampUtc >= outputFromUtc.Value) &&
           (!outputToUtc.HasValue || timestampUtc <= outputToUtc.Value);
}
