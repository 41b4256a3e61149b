/*
 * Turns closed five-second bar events into one-minute average prices per instrument for one local
 * trading day in the configured zone. It also compares a source instrument with a benchmark as
 * base-100 relative strength from a shared anchor minute. OnEvent filters the bars and files them
 * into per-instrument minute buckets, recomputing each minute's average as samples arrive. When
 * the event's local date changes, all buckets are cleared. Snapshot finds both anchors through the
 * first-minute index, then walks source minutes newest first for the latest closed minute both
 * sides share. Describe and Coverage read the same buckets to report what is present or missing.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Lookup table of COMPLETE one-minute base-100 averages assembled only from samples
/// that were already received. The source and benchmark histories are keyed separately. There is no
/// interpolation, carry-forward, generated quote or smoothing.
/// </summary>
public sealed class AutoTradeRecordedTrends
{
    /// <summary>
    /// One UTC minute bucket; Bars is keyed by the bar's UTC second, which filtering limits to 0,
    /// 5, …, 55.
    /// </summary>
    private sealed class Minute
    {
        public Dictionary<int, RealtimeBarSnapshot> Bars { get; } = new();
        /// <summary>
        /// Stays null until the minute qualifies, and is reset to null if any close is zero or
        /// negative.
        /// </summary>
        public decimal? Average;
    }

    private readonly string _timeZoneId;
    /// <summary>
    /// When set, a repeated second replaces the earlier sample and the calculator produces the
    /// average; otherwise the first sample wins and exactly twelve are required.
    /// </summary>
    private readonly bool _canonicalClosedMinutes;
    private readonly Base100RelativeStrengthCalculator _calculator = new();
    private readonly TimeZoneInfo _zone;
    /// <summary>
    /// Per-instrument buckets, ordered by UTC minute start; instrument keys match
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, SortedList<DateTimeOffset, Minute>> _minutes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each instrument, maps a local time of day to the earliest UTC minute seen with that
    /// local time, so a repeated local hour resolves to its first occurrence.
    /// </summary>
    private readonly Dictionary<string, Dictionary<TimeOnly, DateTimeOffset>> _firstMinuteAt =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local date of the current session, set by OnEvent; null before the first event or after
    /// Reset.
    /// </summary>
    private DateOnly? _day;

    public AutoTradeRecordedTrends(string timeZoneId, bool canonicalClosedMinutes = false)
    {
        _timeZoneId = timeZoneId;
        _canonicalClosedMinutes = canonicalClosedMinutes;
        // FindSystemTimeZoneById throws for an unknown id, so construction fails instead of later
        // conversions.
        _zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
    }

    /// <summary>
    /// Forgets one instrument's buckets and anchor index but keeps the session day.
    /// </summary>
    public void Remove(string key) { _minutes.Remove(key); _firstMinuteAt.Remove(key); }

    /// Drops a completed session.
    public void Reset() { _minutes.Clear(); _firstMinuteAt.Clear(); _day = null; }

    public void OnEvent(ReplayEvent item)
    {
        // The day comes from when the event became available, so any event kind, not just bars,
        // can roll the session and clear every bucket.
        var local = TimeZoneInfo.ConvertTime(item.AvailableAtUtc, _zone);
        var day = DateOnly.FromDateTime(local.DateTime);
        if (_day != day) { _minutes.Clear(); _firstMinuteAt.Clear(); _day = day; }
        // Only bar events with an eligible trade price can form a recorded reading.
        if (item.Kind is not (ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalRealtimeBar) ||
            item.Bar is not { } bar || !TradePricePolicy.IsEligible(bar)) return;
        // A sample counts only once its 5-second interval has closed and it lands on a
        // 5-second boundary.
        if (bar.TimestampUtc.AddSeconds(5) > item.AvailableAtUtc ||
            bar.TimestampUtc.UtcTicks % TimeSpan.FromSeconds(5).Ticks != 0) return;
        var barLocal = TimeZoneInfo.ConvertTime(bar.TimestampUtc, _zone);
        // Drops a bar whose own local date differs from the session day, such as a 23:59:55 bar
        // delivered after midnight.
        if (DateOnly.FromDateTime(barLocal.DateTime) != day) return;

        if (!_minutes.TryGetValue(item.InstrumentKey, out var sorted))
            _minutes[item.InstrumentKey] = sorted = new SortedList<DateTimeOffset, Minute>();
        // Floors to the UTC minute; for example, 14:31:45 goes into the 14:31:00 bucket.
        var key = new DateTimeOffset(bar.TimestampUtc.UtcTicks - bar.TimestampUtc.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
        if (!sorted.TryGetValue(key, out var minute))
        {
            sorted[key] = minute = new();
            if (!_firstMinuteAt.TryGetValue(item.InstrumentKey, out var firstByLocal))
                _firstMinuteAt[item.InstrumentKey] = firstByLocal = new();
            // Only a newly created bucket can be an anchor candidate, and an earlier UTC key
            // replaces a later one with the same local time.
            var localMinute = LocalTime(key);
            if (!firstByLocal.TryGetValue(localMinute, out var existing) || key < existing) firstByLocal[localMinute] = key;
        }
        // Without the canonical switch the first sample for a second is retained, so a
        // repeated second cannot replace the source's first reading.
        if (!minute.Bars.TryAdd(bar.TimestampUtc.Second, bar) && !_canonicalClosedMinutes) return;
        // In canonical mode the latest sample for a second overwrites the stored one.
        if (_canonicalClosedMinutes) minute.Bars[bar.TimestampUtc.Second] = bar;
        // A strict minute uses twelve five-second closes.
        // An explicit zero close means there is no observable average-price sample
        // for this instrument. Do not translate that into a completed one-minute reading.
        if (_canonicalClosedMinutes)
        {
            // The average is recomputed after each accepted sample, so a revised sample updates
            // the minute. In strict mode the twelve closes are averaged and rounded to six places
            // away from zero; for example, a mean of 100.0000005 becomes 100.000001.
            minute.Average = minute.Bars.Values.Any(b => b.Close <= 0m) ? null
                : _calculator.BuildOneMinuteBars(minute.Bars.Values, _timeZoneId)
                    .SingleOrDefault()?.AveragePrice;
        }
        else if (minute.Bars.Count == 12)
            minute.Average = minute.Bars.Values.Any(b => b.Close <= 0m) ? null
                : Math.Round(minute.Bars.Values.Average(b => b.Close), 6, MidpointRounding.AwayFromZero);
    }

    public RelativeStrengthPoint? Snapshot(ResolvedInstrument instrument, string benchmarkKey, DateTimeOffset now, TimeSpan maximumAge)
    {
        // The request time must fall on the stored session date, so stale buckets never answer for
        // a new day.
        var localNow = TimeZoneInfo.ConvertTime(now, _zone);
        // A complete minute from a different trading day must not manufacture a "current" 0.000 cell.
        if (!_day.HasValue || DateOnly.FromDateTime(localNow.DateTime) != _day.Value) return null;
        // Both source and benchmark must have buckets.
        if (!_minutes.TryGetValue(instrument.StableKey, out var source) || !_minutes.TryGetValue(benchmarkKey, out var benchmark)) return null;
        // USD stocks anchor at 15:30, other stocks at 9:00, everything else at 8:00, all read in
        // the configured zone.
        var anchorTime = instrument.SecurityType == "STK" ? instrument.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? new TimeOnly(15,30) : new TimeOnly(9,0) : new TimeOnly(8,0);
        // Match instruments and benchmarks by market-local anchor.
        if (FirstMinuteAt(instrument.StableKey, anchorTime) is not { } sourceFirst ||
            FirstMinuteAt(benchmarkKey, anchorTime) is not { } benchmarkFirst ||
            source[sourceFirst].Average is not { } rawSource || rawSource <= 0m ||
            benchmark[benchmarkFirst].Average is not { } rawBenchmark || rawBenchmark <= 0m)
            return null;
        // Keys are ascending, so the loop below starts from the newest minute.
        var keys = source.Keys;
        var values = source.Values;
        for (var i = keys.Count - 1; i >= 0; i--)
        {
            var key = keys[i];
            // A minute is usable only after it ends; bucket 14:31 publishes at 14:32 and is
            // skipped while now is earlier.
            var publishedUtc = key.AddMinutes(1);
            if (publishedUtc > now) continue;
            // Older keys only get older, so once one is too old or precedes the anchor, no later
            // index can qualify.
            if (now - publishedUtc > maximumAge || key < sourceFirst) break;
            // Minutes lacking an average on either side are skipped, not treated as zero.
            if (values[i].Average is not { } averageSource) continue;
            if (!benchmark.TryGetValue(key, out var benchmarkMinute) || benchmarkMinute.Average is not { } averageBenchmark) continue;
            // Example: anchor 50 and current 51 give 102; benchmark anchor 200 and current 202
            // give 101; Delta = (1.02 − 1.01) × 100 = 1. The canonical AnchorId also embeds both
            // raw anchor prices.
            return new RelativeStrengthPoint { SourceInstrumentKey = instrument.StableKey,
                BenchmarkInstrumentKey = benchmarkKey,
                AnchorId = _canonicalClosedMinutes ? FormattableString.Invariant($"desk-canonical-v1-{instrument.StableKey}-{benchmarkKey}-{_day:yyyy-MM-dd}-{anchorTime:HHmm}-{rawSource}-{rawBenchmark}") : $"recorded-{instrument.StableKey}-{benchmarkKey}-{_day:yyyy-MM-dd}-{anchorTime:HHmm}",
                TimestampUtc = publishedUtc, MarketTimestamp = TimeZoneInfo.ConvertTime(publishedUtc, _zone),
                SourceBase100 = averageSource / rawSource * 100m, BenchmarkBase100 = averageBenchmark / rawBenchmark * 100m,
                Delta = (averageSource / rawSource - averageBenchmark / rawBenchmark) * 100m };
        }
        // No closed minute shared by both sides within maximumAge after the anchor.
        return null;
    }

    /// <summary>Reports the precise reason strict/canonical AutoTrade remains waiting.</summary>
    public string Describe(ResolvedInstrument instrument, string benchmarkKey, DateTimeOffset now)
    {
        var anchor = instrument.SecurityType == "STK" ? instrument.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? new TimeOnly(15,30) : new TimeOnly(9,0) : new TimeOnly(8,0);
        // Uses the local date of now, which may differ from the stored session day.
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, _zone).DateTime);
        // The anchor minute closes one minute after its local start; a 15:30 anchor closes at
        // 15:31, with that moment's zone offset applied.
        var expected = day.ToDateTime(anchor); var anchorUtc = new DateTimeOffset(expected, _zone.GetUtcOffset(expected)).AddMinutes(1);
        foreach (var key in new[] { instrument.StableKey, benchmarkKey })
        {
            // Finds the anchor by scanning for the first bucket with a matching local time;
            // buckets are ignored unless the requested day is the session day.
            var minute = _minutes.GetValueOrDefault(key) is { } sorted && day == _day ? sorted.FirstOrDefault(pair => TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(pair.Key, _zone).DateTime) == anchor).Value : null;
            if (minute?.Average is > 0m) continue;
            // Before the anchor minute closes, missing samples are reported as still pending.
            if (now < anchorUtc) return $"{key}: waiting for scheduled {day:yyyy-MM-dd} {anchor:HH:mm} {_zone.Id} anchor; minute closes at {anchorUtc:HH:mm:ss zzz} ({minute?.Bars.Count ?? 0} observed samples).";
            // Causes are checked in order: no bucket, a non-positive close, the :55 sample absent,
            // otherwise too few samples.
            var cause = minute is null ? "no observed samples" : minute.Bars.Values.Any(b => b.Close <= 0m) ? "non-positive observed price" : !minute.Bars.ContainsKey(55) ? "closing :55 sample missing" : "strict version requires 12 samples";
            return $"{key}: {day:yyyy-MM-dd} {anchor:HH:mm} anchor unavailable ({minute?.Bars.Count ?? 0} observed bars; {cause}). Historical repair required; waiting longer cannot complete a past minute.";
        }
        // Both anchors have positive averages, so only a recent shared minute is missing.
        return instrument.DisplaySymbol + ": anchors available; waiting for a recent common closed minute with " + benchmarkKey + ".";
    }

    /// <summary>
    /// Explains the baseline requirement: AutoTrade needs
    /// a complete anchor, not a nearby complete minute.
    /// </summary>
    public string Coverage(ResolvedInstrument instrument, string benchmarkKey)
    {
        var anchor = instrument.SecurityType == "STK" ? instrument.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? new TimeOnly(15,30) : new TimeOnly(9,0) : new TimeOnly(8,0);
        return $"{(_canonicalClosedMinutes ? "Desk canonical closed-minute averages" : "Recorded complete-minute averages")} · {_day:yyyy-MM-dd} {anchor:HH:mm} {_zone.Id} · {AnchorSamples(instrument.StableKey)} · {AnchorSamples(benchmarkKey)}. No missing sample is invented.";
        string AnchorSamples(string name)
        {
            // Unlike Describe, there is no day check; the current buckets are reported as stored.
            var minute = _minutes.GetValueOrDefault(name) is { } sorted ? sorted.FirstOrDefault(pair => TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(pair.Key, _zone).DateTime) == anchor).Value : null;
            return $"{name}: {minute?.Bars.Count ?? 0}/12 observed anchor samples, :55 {(minute?.Bars.ContainsKey(55) == true ? "present" : "missing")}";
        }
    }

    /// <summary>
    /// Converts a UTC minute key to its local time of day, used as the anchor-index key.
    /// </summary>
    private TimeOnly LocalTime(DateTimeOffset minute) => TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(minute, _zone).DateTime);

    private DateTimeOffset? FirstMinuteAt(string key, TimeOnly localTime) =>
        _firstMinuteAt.TryGetValue(key, out var byLocal) && byLocal.TryGetValue(localTime, out var at) ? at : null;
}
