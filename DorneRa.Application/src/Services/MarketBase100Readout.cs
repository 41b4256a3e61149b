/*
 * Builds a Paris-dated intraday readout of one instrument's recorded relative strength against its
 * benchmark, and separately computes a legacy open-to-close trend. Build keeps only today's
 * recorded Base100 points up to now and checks them against the instrument's indicators and
 * descriptor. It then uses Fresh to check both the source and benchmark quotes, and settles on a
 * single trend status. The Trend value is exposed only when every check passes. Otherwise the
 * retained points are still returned so they can be inspected.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Descriptor-scoped, inspectable Base100 reconstruction and explicit Trend; no orders or authority coupling.</summary>
public sealed record MarketBase100Readout(string SourceKey, string SourceSymbol, string BenchmarkKey, string BenchmarkSymbol, string AnchorId, DateOnly MarketDate, DateTimeOffset CapturedAtUtc, IReadOnlyList<RelativeStrengthPoint> Points, DailyTrendReading CurrentTrend, string RuntimeStatus)
{
    /// <summary>
    /// The latest retained point must be at most this old relative to now, or the status becomes
    /// CommonMinuteStale.
    /// </summary>
    public static readonly TimeSpan MaximumCommonMinuteAge = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Every market-date comparison here uses the Paris local calendar date, not the UTC date.
    /// </summary>
    private static readonly TimeZoneInfo Zone = WorkspaceTimeZone.Resolve("Europe/Paris");
    /// <summary>Paris-local conversion for daily readouts.</summary>
    public static DateTimeOffset ParisTime(DateTimeOffset time) => TimeZoneInfo.ConvertTime(time, Zone);

    public static MarketBase100Readout Build(InstrumentRuntimeState state, InstrumentRuntimeState? benchmark, DateTimeOffset now, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); var indicators = state.Indicators; var source = state.Instrument.StableKey; var other = indicators.BenchmarkInstrumentKey; var local = TimeZoneInfo.ConvertTime(now, Zone); var date = DateOnly.FromDateTime(local.Date);
        // Drops future points and points from other Paris dates, then sorts ascending so the last
        // element is the latest minute.
        var points = indicators.RelativeStrengthPoints.Where(p => p.TimestampUtc <= now && DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(p.TimestampUtc, Zone).Date) == date).OrderBy(p => p.TimestampUtc).ToArray();
        // A single bad point poisons the whole day. Bad means mismatched keys or anchor, a
        // non-positive Base100, a market timestamp differing from TimestampUtc, or a Delta not
        // exactly equal to source minus benchmark. Two non-equal points sharing a timestamp also
        // count, but exact duplicates do not.
        var malformed = points.Any(p => !p.SourceInstrumentKey.Equals(source, StringComparison.OrdinalIgnoreCase) || !p.BenchmarkInstrumentKey.Equals(other, StringComparison.OrdinalIgnoreCase) || p.AnchorId != indicators.RelativeStrengthAnchorId || p.SourceBase100 <= 0 || p.BenchmarkBase100 <= 0 || p.MarketTimestamp.ToUniversalTime() != p.TimestampUtc.ToUniversalTime() || p.Delta != p.SourceBase100 - p.BenchmarkBase100) ||
            points.GroupBy(p => p.TimestampUtc).Any(g => g.Distinct().Count() > 1);
        // When the points are malformed, nothing is retained; otherwise one point is kept per
        // timestamp.
        var retained = malformed ? Array.Empty<RelativeStrengthPoint>() : points.GroupBy(p => p.TimestampUtc).Select(g => g.Last()).ToArray();
        var latest = retained.LastOrDefault();
        // The strict condition needs Base100 mode, a benchmark key, an anchor and at least one
        // retained point.
        var strict = indicators.MainTrendUsesBase100 && !string.IsNullOrWhiteSpace(other) && !string.IsNullOrWhiteSpace(indicators.RelativeStrengthAnchorId) && latest is not null;
        // Exact equality is required, so any drift between the live indicators and the latest
        // recorded point makes the reading inconsistent.
        var agrees = strict && indicators.MainTrend == latest!.Delta && indicators.SourceBase100 == latest.SourceBase100 && indicators.BenchmarkBase100 == latest.BenchmarkBase100;
        // Checks run in a fixed precedence, and the first failure wins. For example, with every
        // check passing but the latest point at 10:00:00 and now at 10:01:31, the gap is 91 s,
        // which exceeds 90 s and gives CommonMinuteStale.
        var status = malformed ? DailyTrendStatus.Base100Inconsistent : !strict ? DailyTrendStatus.Base100Missing : !agrees ? DailyTrendStatus.Base100Inconsistent : !Fresh(state, now) ? DailyTrendStatus.SourceQuoteUnavailable : benchmark is null || !benchmark.Instrument.StableKey.Equals(other, StringComparison.OrdinalIgnoreCase) || !Fresh(benchmark, now) ? DailyTrendStatus.BenchmarkQuoteUnavailable : now - latest!.TimestampUtc <= MaximumCommonMinuteAge ? DailyTrendStatus.Available : DailyTrendStatus.CommonMinuteStale;
        var basis = status switch { DailyTrendStatus.Available => "Intraday Trend: source Base100 minus benchmark Base100 at the last common recorded minute (percentage points).", DailyTrendStatus.Base100Inconsistent => "Recorded Base100 identities, anchor, values or latest indicator disagree; current Trend is unavailable.", DailyTrendStatus.Base100Missing => "No established common-minute Base100 reconstruction; quote-based fallback Trend is not used here.", DailyTrendStatus.SourceQuoteUnavailable => "Source last quote is missing, stale, future, inactive or from another Paris market date; retained Base100 points remain inspectable.", DailyTrendStatus.BenchmarkQuoteUnavailable => "Benchmark last quote is missing, stale, future, inactive or from another Paris market date; retained Base100 points remain inspectable.", _ => "The last common Base100 minute is older than 90 seconds; retained points remain inspectable, current Trend is unavailable." };
        token.ThrowIfCancellationRequested();
        // Value is set only when Available. The observation time and Base100 values are still
        // filled from the latest point, and the benchmark symbol falls back to the indicator's
        // stored one.
        return new(source, state.Instrument.DisplaySymbol, other, benchmark?.Instrument.DisplaySymbol ?? indicators.BenchmarkDisplaySymbol, indicators.RelativeStrengthAnchorId, date, now, Array.AsReadOnly(retained), new() { Kind = DailyTrendKind.IntradayBase100, Status = status, Value = status == DailyTrendStatus.Available ? latest!.Delta : null, ObservedAtUtc = latest?.TimestampUtc, SourceBase100 = latest?.SourceBase100, BenchmarkBase100 = latest?.BenchmarkBase100, AnchorId = indicators.RelativeStrengthAnchorId, BenchmarkKey = other, Description = basis }, indicators.RelativeStrengthStatus);
    }
    /// <summary>
    /// A quote counts as fresh only if the instrument is subscribed and not stale, Last is positive
    /// and within 30 s, the feed is Live, and the observation falls on now's Paris date.
    /// </summary>
    private static bool Fresh(InstrumentRuntimeState state, DateTimeOffset now)
    {
        if (!state.IsSubscribed || state.IsStale) return false;
        var q = state.Quote; if (q is null || q.Last <= 0 || !QuoteFreshness.Last(q, now, TimeSpan.FromSeconds(30))) return false;
        // The quote's own feed state takes precedence over the instrument's status state.
        var liveness = q.FeedState ?? state.QuoteStatus.State; if (liveness != InstrumentFeedStateKind.Live) return false;
        if (QuoteFreshness.LastAt(q) is not { } observed) return false;
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(observed, Zone).Date) == DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, Zone).Date);
    }

    /// <summary>Legacy Historical Trend = ((close × 100 / open, four decimals) − 100, four decimals), not an intraday Base100 difference.</summary>
    public static DailyTrendReading Historical(decimal? open, decimal? close)
    {
        const string basis = "Historical Trend = round(close × 100 / open, 4) − 100, using legacy double arithmetic; distinct from dated close-to-close variation and intraday Base100 difference.";
        // A missing, zero or negative open or close yields HistoricalPricesMissing rather than a number.
        if (open is not > 0 || close is not > 0) return new() { Kind = DailyTrendKind.HistoricalOpenClose, Status = DailyTrendStatus.HistoricalPricesMissing, Description = basis + " Positive recorded open and close are required; legacy's missing-price −100 placeholder is not displayed as a return." };
        try
        {
            // Example: open 100 and close 103.123456 give a ratio of 103.123456.
            var ratio = StableNumerics.ToDouble(close.Value) * 100.0 / StableNumerics.ToDouble(open.Value);
            // The ratio rounds half-to-even to 103.1235, and subtracting 100 gives about 3.1235 in
            // double. The final decimal rounding to four places removes the binary residue.
            var value = decimal.Round(StableNumerics.ToDecimal(StableNumerics.Round(ratio, 4, MidpointRounding.ToEven) - 100.0), 4);
            return new() { Kind = DailyTrendKind.HistoricalOpenClose, Status = DailyTrendStatus.Available, Value = value, Description = basis };
        }
        catch (OverflowException) { return new() { Kind = DailyTrendKind.HistoricalOpenClose, Status = DailyTrendStatus.HistoricalValueOutOfRange, Description = basis + " The value exceeds decimal display range." }; }
    }
}
