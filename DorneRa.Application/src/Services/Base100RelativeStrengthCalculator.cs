/*
 * Turns raw realtime bar snapshots into one-minute bars on a workspace clock, rebases each
 * minute's average price to 100 at an anchor minute, and compares two such series. Minute bars are
 * built by removing duplicate snapshots and grouping them by local minute. The Base100 step limits
 * those bars to one market date, finds the anchor minute and divides each later average by the
 * anchor's average. Relative strength runs that step for a source and a benchmark on a shared date
 * and subtracts their values minute by minute, tracking running extremes of the difference. The
 * snapshot entry points build minute bars first and then delegate.
 */
using System.Linq;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class Base100RelativeStrengthCalculator
{
    public IReadOnlyList<Base100OneMinuteBar> BuildOneMinuteBars(
        IEnumerable<RealtimeBarSnapshot> bars,
        string? timeZoneId = null)
    {
        var timeZone = WorkspaceTimeZone.Resolve(timeZoneId);

        // Snapshots with blank keys are dropped. Snapshots sharing a trimmed, upper-invariant key
        // and UTC timestamp collapse to the last one in input order, so a later snapshot replaces
        // an earlier one for the same instant.
        return bars
            .Where(static bar => !string.IsNullOrWhiteSpace(bar.InstrumentKey))
            .GroupBy(
                bar => (
                    Key: bar.InstrumentKey.Trim().ToUpperInvariant(),
                    bar.TimestampUtc))
            .Select(static group => group.Last())
            .Select(bar => new TimedRealtimeBar(
                bar,
                TimeZoneInfo.ConvertTime(bar.TimestampUtc, timeZone)))
            .GroupBy(timed => (
                Key: timed.Bar.InstrumentKey.Trim().ToUpperInvariant(),
                timed.MarketTimestamp.Year,
                timed.MarketTimestamp.Month,
                timed.MarketTimestamp.Day,
                timed.MarketTimestamp.Hour,
                timed.MarketTimestamp.Minute))
            .Select(group =>
            {
                // Sorting by UTC time makes the first element supply Open and the last supply
                // Close, whatever the input order.
                var minuteBars = group
                    .OrderBy(timed => timed.Bar.TimestampUtc)
                    .ToArray();
                // A minute with no snapshot at local second 55 counts as incomplete and yields
                // null, which the later Where removes. For example, a minute holding only :05
                // through :50 snapshots is dropped.
                if (!minuteBars.Any(timed => timed.MarketTimestamp.Second == 55))
                {
                    return null;
                }

                var firstBar = minuteBars[0];
                var lastBar = minuteBars[^1];
                // Every surviving minute is stamped at second 55 of its local minute, keeping the
                // market offset.
                var canonicalMarketTimestamp = CreateCanonicalMinuteTimestamp(firstBar.MarketTimestamp);

                // AveragePrice is the plain mean of snapshot closes rounded to 6 places, so closes
                // 10, 10.5 and 11 give 10.5. High, Low, Volume and TradeCount aggregate every
                // snapshot in the minute.
                return new Base100OneMinuteBar
                {
                    InstrumentKey = group.Key.Key,
                    TimestampUtc = canonicalMarketTimestamp.ToUniversalTime(),
                    MarketTimestamp = canonicalMarketTimestamp,
                    Open = firstBar.Bar.Open,
                    High = minuteBars.Max(timed => timed.Bar.High),
                    Low = minuteBars.Min(timed => timed.Bar.Low),
                    Close = lastBar.Bar.Close,
                    AveragePrice = Math.Round(
                        minuteBars.Average(timed => timed.Bar.Close),
                        6,
                        MidpointRounding.AwayFromZero),
                    Volume = minuteBars.Sum(timed => timed.Bar.Volume),
                    TradeCount = minuteBars.Sum(timed => timed.Bar.TradeCount),
                    SourceBarCount = minuteBars.Length
                };
            })
            .Where(static bar => bar is not null)
            .Select(static bar => bar!)
            .OrderBy(static bar => bar.TimestampUtc)
            .ToArray();
    }

    public Base100Series ComputeBase100Series(
        IEnumerable<RealtimeBarSnapshot> bars,
        Base100Anchor anchor,
        DateOnly? marketDate = null)
    {
        // Minute bars are built in the anchor's zone, so minute grouping and anchor matching use
        // the same clock.
        return ComputeBase100SeriesFromMinuteBars(
            BuildOneMinuteBars(bars, anchor.TimeZoneId),
            anchor,
            marketDate);
    }

    public Base100Series ComputeBase100SeriesFromMinuteBars(
        IEnumerable<Base100OneMinuteBar> minuteBars,
        Base100Anchor anchor,
        DateOnly? marketDate = null)
    {
        // The input is materialized once because it is enumerated several times below.
        var source = minuteBars.ToArray();
        var zone = WorkspaceTimeZone.Resolve(anchor.TimeZoneId);
        // With no date given, the latest local date among the bars is used. On empty input it
        // stays null, and the filter then keeps nothing.
        marketDate ??= LatestDate(source, zone);
        var allMinutes = source
            .Where(bar =>
            {
                var barDate = MarketDate(bar, zone);
                return marketDate.HasValue && barDate == marketDate.Value;
            })
            .GroupBy(bar => bar.TimestampUtc)
            .Select(group => group.Last())
            .OrderBy(bar => bar.TimestampUtc)
            .ToArray();
        // The key comes from the first unfiltered bar, or an empty string when there are no bars.
        var instrumentKey = source.FirstOrDefault()?.InstrumentKey ?? string.Empty;

        // The anchor is the earliest bar on the chosen date whose local hour and minute equal the
        // anchor time; seconds are not compared.
        var anchorBar = allMinutes.FirstOrDefault(bar =>
            MatchesAnchor(bar, anchor, zone));
        if (anchorBar is null)
        {
            return new Base100Series
            {
                InstrumentKey = instrumentKey,
                MarketDate = marketDate,
                Anchor = anchor,
                MinuteBars = allMinutes,
                MissingAnchorMessage = CreateMissingAnchorMessage(instrumentKey, anchor)
            };
        }

        // A zero or negative anchor average cannot serve as a divisor, so the series keeps the
        // anchor bar but returns no points.
        if (anchorBar.AveragePrice <= 0)
        {
            return new Base100Series
            {
                InstrumentKey = instrumentKey,
                MarketDate = marketDate,
                Anchor = anchor,
                AnchorBar = anchorBar,
                MinuteBars = allMinutes,
                MissingAnchorMessage = $"Anchor {anchor.Id} for {instrumentKey} has a non-positive average price."
            };
        }

        // Points start at the anchor minute and skip non-positive averages. For example, anchor
        // average 50 and a later average 51.2 give 102.4.
        var points = allMinutes
            .Where(bar => bar.TimestampUtc >= anchorBar.TimestampUtc && bar.AveragePrice > 0)
            .Select(bar => new Base100SeriesPoint
            {
                InstrumentKey = bar.InstrumentKey,
                AnchorId = anchor.Id,
                TimestampUtc = bar.TimestampUtc,
                MarketTimestamp = bar.MarketTimestamp,
                AveragePrice = bar.AveragePrice,
                Value = Round(bar.AveragePrice * 100m / anchorBar.AveragePrice)
            })
            .ToArray();

        return new Base100Series
        {
            InstrumentKey = instrumentKey,
            MarketDate = marketDate,
            Anchor = anchor,
            AnchorBar = anchorBar,
            MinuteBars = allMinutes,
            Points = points
        };
    }

    public RelativeStrengthSeries ComputeRelativeStrength(
        IEnumerable<RealtimeBarSnapshot> sourceBars,
        IEnumerable<RealtimeBarSnapshot> benchmarkBars,
        Base100Anchor anchor,
        DateOnly? marketDate = null)
    {
        return ComputeRelativeStrengthFromMinuteBars(
            BuildOneMinuteBars(sourceBars, anchor.TimeZoneId),
            BuildOneMinuteBars(benchmarkBars, anchor.TimeZoneId),
            anchor,
            marketDate);
    }

    public RelativeStrengthSeries ComputeRelativeStrengthFromMinuteBars(
        IEnumerable<Base100OneMinuteBar> sourceMinuteBars,
        IEnumerable<Base100OneMinuteBar> benchmarkMinuteBars,
        Base100Anchor anchor,
        DateOnly? marketDate = null)
    {
        var source = sourceMinuteBars.ToArray();
        var benchmark = benchmarkMinuteBars.ToArray();
        // The date is taken across both inputs together so both series use the same day rather
        // than each picking its own latest date.
        marketDate ??= LatestDate(source.Concat(benchmark), WorkspaceTimeZone.Resolve(anchor.TimeZoneId));
        var sourceSeries = ComputeBase100SeriesFromMinuteBars(source, anchor, marketDate);
        var benchmarkSeries = ComputeBase100SeriesFromMinuteBars(benchmark, anchor, marketDate);
        var sourceKey = sourceSeries.InstrumentKey;
        var benchmarkKey = benchmarkSeries.InstrumentKey;

        // If either anchor is missing, the non-blank messages are joined with a space and no
        // relative points are produced.
        if (!sourceSeries.AnchorFound || !benchmarkSeries.AnchorFound)
        {
            return new RelativeStrengthSeries
            {
                Anchor = anchor,
                MarketDate = marketDate,
                SourceInstrumentKey = sourceKey,
                BenchmarkInstrumentKey = benchmarkKey,
                SourceSeries = sourceSeries,
                BenchmarkSeries = benchmarkSeries,
                MissingDataMessage = string.Join(" ",
                    new[]
                    {
                        sourceSeries.MissingAnchorMessage,
                        benchmarkSeries.MissingAnchorMessage
                    }.Where(static message => !string.IsNullOrWhiteSpace(message)))
            };
        }

        // Source points are paired with benchmark points by equal market timestamp, which both
        // series set to second 55 of the local minute.
        var benchmarkByTimestamp = benchmarkSeries.Points
            .ToDictionary(point => point.MarketTimestamp, point => point);
        var relativePoints = new List<RelativeStrengthPoint>();
        decimal? highest = null;
        decimal? lowest = null;

        foreach (var sourcePoint in sourceSeries.Points.OrderBy(point => point.TimestampUtc))
        {
            // Source minutes without a benchmark minute are skipped, so the output only contains
            // minutes both series share.
            if (!benchmarkByTimestamp.TryGetValue(sourcePoint.MarketTimestamp, out var benchmarkPoint))
            {
                continue;
            }

            var delta = Round(sourcePoint.Value - benchmarkPoint.Value);
            // The flags are computed before the extremes are updated and use >= and <=, so ties
            // count. The first point is both high and low; deltas 1.2, 0.8, 1.2 give high flags
            // true, false, true and low flags true, true, false.
            var isDeltaHigh = highest is null || delta >= highest.Value;
            var isDeltaLow = lowest is null || delta <= lowest.Value;

            highest = highest is null ? delta : Math.Max(highest.Value, delta);
            lowest = lowest is null ? delta : Math.Min(lowest.Value, delta);

            relativePoints.Add(new RelativeStrengthPoint
            {
                SourceInstrumentKey = sourcePoint.InstrumentKey,
                BenchmarkInstrumentKey = benchmarkPoint.InstrumentKey,
                AnchorId = anchor.Id,
                TimestampUtc = sourcePoint.TimestampUtc,
                MarketTimestamp = sourcePoint.MarketTimestamp,
                SourceBase100 = sourcePoint.Value,
                BenchmarkBase100 = benchmarkPoint.Value,
                Delta = delta,
                IsDeltaHigh = isDeltaHigh,
                IsDeltaLow = isDeltaLow
            });
        }

        return new RelativeStrengthSeries
        {
            Anchor = anchor,
            MarketDate = marketDate,
            SourceInstrumentKey = sourceKey,
            BenchmarkInstrumentKey = benchmarkKey,
            SourceSeries = sourceSeries,
            BenchmarkSeries = benchmarkSeries,
            Points = relativePoints
        };
    }

    private static DateOnly MarketDate(Base100OneMinuteBar bar, TimeZoneInfo zone)
    {
        // Converts to the zone first so the date is the local market day, not the UTC day.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(bar.TimestampUtc, zone).DateTime);
    }

    private static DateOnly? LatestDate(IEnumerable<Base100OneMinuteBar> bars, TimeZoneInfo zone)
    {
        // Max over nullable values returns null for an empty sequence, which callers treat as no
        // date.
        return bars.Select(bar => (DateOnly?)MarketDate(bar, zone)).Max();
    }

    private static bool MatchesAnchor(Base100OneMinuteBar bar, Base100Anchor anchor, TimeZoneInfo zone)
    {
        // Only hour and minute of the local time are compared against the anchor.
        var local = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(bar.TimestampUtc, zone).DateTime);
        return local.Hour == anchor.LocalTime.Hour &&
               local.Minute == anchor.LocalTime.Minute;
    }

    private static DateTimeOffset CreateCanonicalMinuteTimestamp(DateTimeOffset marketTimestamp)
    {
        // The new DateTime drops seconds beyond the minute and any fraction, sets second 55, and
        // reuses the original offset.
        return new DateTimeOffset(
            new DateTime(
                marketTimestamp.Year,
                marketTimestamp.Month,
                marketTimestamp.Day,
                marketTimestamp.Hour,
                marketTimestamp.Minute,
                55,
                DateTimeKind.Unspecified),
            marketTimestamp.Offset);
    }

    private static string CreateMissingAnchorMessage(string instrumentKey, Base100Anchor anchor)
    {
        // When the key is blank, the message names the instrument generically.
        var label = string.IsNullOrWhiteSpace(instrumentKey) ? "instrument" : instrumentKey;
        return $"Missing Base100 anchor {anchor.Id} at {anchor.LocalTime:HH:mm:ss} {anchor.TimeZoneId} for {label}.";
    }

    private static decimal Round(decimal value)
    {
        // Base100 values and deltas use 4 places away from zero, so 102.40005 becomes 102.4001.
        return Math.Round(value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Pairs each snapshot with its converted market time so the conversion is done once per
    /// snapshot.
    /// </summary>
    private sealed record TimedRealtimeBar(
        RealtimeBarSnapshot Bar,
        DateTimeOffset MarketTimestamp);
}
