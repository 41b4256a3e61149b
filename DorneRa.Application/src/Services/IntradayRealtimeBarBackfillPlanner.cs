/*
 * Works out which 5-second trade bars an instrument should have for its current or latest same-day
 * session, compares that against stored bars, and builds historical-data requests to fill the
 * gaps. TryResolveWindow turns the instrument's schedule string into a bar-aligned window.
 * Evaluate checks coverage in a fixed order: an empty archive, then a gap at the opening, then a
 * gap at the end, then the first interior gap. EvaluateVolume reuses that decision and adds volume
 * totals, verified-empty intervals, and checks against 1-minute bars. All timestamps are snapped
 * to a 5-second UTC grid, and a window's end is the start time of its last bar.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class IntradayRealtimeBarBackfillPlanner
{
    /// <summary>
    /// Reason tag stamped on every 5-second backfill request built by CreateRequest.
    /// </summary>
    public const string Operation = "intraday-bars-backfill";
    /// <summary>
    /// Reason tag stamped on the 1-minute requests built by CreateMinuteValidationRequest.
    /// </summary>
    public const string MinuteValidationOperation = "intraday-minute-validation";
    private static readonly TimeSpan BarInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MinuteInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Shortest duration any request may ask for; shorter spans are stretched forward from their
    /// start.
    /// </summary>
    private static readonly TimeSpan MinimumRequestDuration = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Subtracted from "now" before aligning, so every window stops at least 15 seconds behind the
    /// current time.
    /// </summary>
    private static readonly TimeSpan RecentSafetyDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Zero means the first stored bar must sit exactly on the window start, or an opening gap is
    /// reported.
    /// </summary>
    private static readonly TimeSpan OpeningCoverageTolerance = TimeSpan.Zero;
    private static readonly TimeSpan EndCoverageTolerance = TimeSpan.Zero;
    /// <summary>
    /// Fallback zone used by TryResolveWindow when the instrument carries no time zone id.
    /// </summary>
    private const string LegacyTimeZoneId = "Europe/Paris";

    /// <summary>
    /// Returns the calendar's recovery windows that end after local midnight today and start before
    /// the safety-delayed cutoff, clipped to that cutoff and sorted by start. Returns an empty list
    /// when the zone is blank or cannot be resolved.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> RecoveryWindows(
        ResolvedInstrument instrument,
        DateTimeOffset now,
        QuoteFeedPreferences? feeds = null)
    {
        if (string.IsNullOrWhiteSpace(instrument.TimeZoneId)) return [];
        var timeZone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId);
        if (timeZone is null) return [];
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone);
        // Local midnight of the instrument's current day, converted back to a UTC instant, is the
        // lower bound for windows worth recovering.
        var today = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localNow.Date, DateTimeKind.Unspecified), timeZone);
        // Example: now 14:30:07 UTC minus 15 s gives 14:30:52 the minute before, so 14:29:52,
        // which aligns down to 14:29:50.
        var end = AlignDown(now.ToUniversalTime() - RecentSafetyDelay);
        return new InstrumentSessionCalendar(instrument).RecoveryWindows(feeds ?? new QuoteFeedPreferences())
            .Where(w => w.EndUtc > today && w.StartUtc < end)
            .Select(w => (From: w.StartUtc, To: w.EndUtc < end ? w.EndUtc : end))
            .Where(w => w.From < w.To)
            .OrderBy(w => w.From)
            .ToArray();
    }

    /// <summary>
    /// Picks the session containing now, or else the latest-starting session that began or ended on
    /// today's local date, and converts it into an aligned bar window. Returns false when no
    /// session qualifies or when the aligned window is empty.
    /// </summary>
    public static bool TryResolveWindow(
        ResolvedInstrument instrument,
        DateTimeOffset nowUtc,
        out IntradayRealtimeBarBackfillWindow window,
        QuoteFeedPreferences? acquisitionFeeds = null
    ) {
        window = default;

        var timeZoneId = string.IsNullOrWhiteSpace(instrument.TimeZoneId) ? LegacyTimeZoneId : instrument.TimeZoneId;
        var timeZone = WorkspaceTimeZone.Resolve(timeZoneId);
        var localNow = TimeZoneInfo.ConvertTime(nowUtc.ToUniversalTime(), timeZone);
        var localDate = DateOnly.FromDateTime(localNow.DateTime);

        // With no acquisition feeds, the instrument's own hours are used; with feeds, the recovery
        // schedule is used. Sessions that have not started yet, or have zero length, are dropped,
        // and the newest start comes first.
        var scheduleWindows = ParseWindows(acquisitionFeeds is null ? ResolveSchedule(instrument) : RecoverySchedule(instrument, acquisitionFeeds), timeZone)
            .Where(candidate => candidate.StartUtc <= nowUtc.ToUniversalTime() && candidate.EndUtc > candidate.StartUtc)
            .OrderByDescending(candidate => candidate.StartUtc)
            .ToArray();

        var active = scheduleWindows.FirstOrDefault(candidate =>
            candidate.StartUtc <= nowUtc.ToUniversalTime()
            && candidate.EndUtc >= nowUtc.ToUniversalTime());
        // Comparing to default checks for "not found", since the record struct has no null.
        // Falling back to today's sessions lets a session that closed earlier today still be
        // evaluated.
        if (active == default)
        {
            active = scheduleWindows.FirstOrDefault(candidate =>
                DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(candidate.StartUtc, timeZone).DateTime) == localDate
                || DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(candidate.EndUtc, timeZone).DateTime) == localDate);
        }
        if (active == default) return false;

        var nowBoundary = nowUtc.ToUniversalTime() - RecentSafetyDelay;
        // The last bar starts one interval before the session end. Example: a 09:30–16:00 session
        // checked at 17:00 gives end 15:59:55 and start 09:30:00.
        var end = Min(active.EndUtc - BarInterval, nowBoundary);
        end = AlignDown(end);
        var start = AlignUp(active.StartUtc);
        if (end <= start) return false;

        window = new IntradayRealtimeBarBackfillWindow(start, end, timeZoneId);

        return true;
    }

    /// <summary>
    /// Returns only the request part of Evaluate. It is null when the archive already covers the
    /// window.
    /// </summary>
    public static HistoricalRealtimeBarBackfillRequest? Plan(
        ResolvedInstrument instrument,
        IntradayRealtimeBarBackfillWindow window,
        IReadOnlyList<RealtimeBarSnapshot> existingBars
    ) {
        return Evaluate(instrument, window, existingBars).Request;
    }

    public static ReconstructedVolumeSnapshot EvaluateVolume(
        ResolvedInstrument instrument,
        DateTimeOffset nowUtc,
        IReadOnlyList<RealtimeBarSnapshot> bars,
        IReadOnlyList<HistoricalBarSnapshot>? historicalBars = null,
        IReadOnlyList<VerifiedEmptyMarketInterval>? verifiedEmpty = null
    ) {
        return EvaluateVolume(instrument, nowUtc, bars, historicalBars, verifiedEmpty, memo: null);
    }

    /// <summary>
    /// Resolves the window and session state first, so a memo hit also requires both to be
    /// unchanged. Returns Empty when no window resolves.
    /// </summary>
    public static ReconstructedVolumeSnapshot EvaluateVolume(
        ResolvedInstrument instrument,
        DateTimeOffset nowUtc,
        IReadOnlyList<RealtimeBarSnapshot> bars,
        IReadOnlyList<HistoricalBarSnapshot>? historicalBars,
        IReadOnlyList<VerifiedEmptyMarketInterval>? verifiedEmpty,
        VolumeEvaluationMemo? memo
    ) {
        if (!TryResolveWindow(instrument, nowUtc, out var window)) {
            return ReconstructedVolumeSnapshot.Empty;
        }
        var sessionState = MarketSessionResolver.Resolve(instrument, nowUtc);
        if (memo is not null && memo.Matches(instrument, bars, historicalBars, verifiedEmpty, window, sessionState)) {
            return memo.Result;
        }
        var result = EvaluateVolume(instrument, window, sessionState, bars, historicalBars, verifiedEmpty);
        memo?.Store(instrument, bars, historicalBars, verifiedEmpty, window, sessionState, result);
        return result;
    }

    /// <summary>
    /// Builds the volume snapshot. Volume is summed over every stored bar in the window, including
    /// incomplete ones. Verified-empty slots and bars confirmed by 1-minute data are then taken off
    /// the missing count from Evaluate.
    /// </summary>
    private static ReconstructedVolumeSnapshot EvaluateVolume(
        ResolvedInstrument instrument,
        IntradayRealtimeBarBackfillWindow window,
        MarketSessionState sessionState,
        IReadOnlyList<RealtimeBarSnapshot> bars,
        IReadOnlyList<HistoricalBarSnapshot>? historicalBars,
        IReadOnlyList<VerifiedEmptyMarketInterval>? verifiedEmpty
    ) {
        var decision = Evaluate(instrument, window, bars);
        // One bar per 5-second slot; when several map to the same slot, the one with the latest
        // timestamp wins.
        var usable = bars
            .Where(bar => bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc <= window.EndUtc)
            .GroupBy(bar => AlignDown(bar.TimestampUtc.ToUniversalTime()))
            .ToDictionary(group => group.Key, group => group.OrderByDescending(bar => bar.TimestampUtc).First());
        var total = usable.Values.Sum(bar => bar.Volume);
        var emptySlots = new HashSet<DateTimeOffset>();
        foreach (var empty in verifiedEmpty ?? []) {
            // Walks every slot that lies wholly inside the empty interval and within the window. A
            // slot that actually has a bar is never counted as empty.
            for (var timestamp = AlignUp(empty.From > window.StartUtc ? empty.From : window.StartUtc);
                timestamp <= window.EndUtc && timestamp + BarInterval <= empty.To;
                timestamp += BarInterval
            ) {
                if (!usable.ContainsKey(timestamp))
                    emptySlots.Add(timestamp);
            }
        }

        var minuteValidation = ValidateMissingBars(window, usable, historicalBars ?? [], emptySlots);
        // Floored at zero, because Evaluate may report the missing count over a narrower effective
        // window than the one used here.
        var missing = Math.Max(0, decision.MissingCount - minuteValidation.ValidatedMissingBarCount - emptySlots.Count);
        // A single incomplete bar makes the snapshot incomplete and replaces the status text, even
        // if no slots are missing.
        var corrupted = usable.Values.Any(bar => !MarketBarQuality.IsComplete(bar));
        var withinTolerance = missing <= decision.AllowedMissingCount && !corrupted;
        var baseStatus = withinTolerance
            ? minuteValidation.ValidatedMissingBarCount > 0
                ? $"Complete 5-sec volume; {minuteValidation.ValidatedMissingBarCount} missing bars validated by 1-min bars"
                : "Complete 5-sec volume"
            : minuteValidation.ValidatedMissingBarCount > 0
                ? $"{missing} missing 5-sec bars; {minuteValidation.ValidatedMissingBarCount} validated by 1-min bars"
                : minuteValidation.MismatchedMinuteCount > 0
                    ? $"{missing} missing 5-sec bars; {minuteValidation.MismatchedMinuteCount} 1-min mismatches"
                    : $"{missing} missing 5-sec bars";
        return new ReconstructedVolumeSnapshot {
            TotalVolume = total,
            ObservedBars = decision.ExistingCount + minuteValidation.ValidatedMissingBarCount,
            ExpectedBars = Math.Max(0, decision.ExpectedCount - emptySlots.Count),
            VerifiedEmptyBars = emptySlots.Count,
            MissingBars = missing,
            WindowStartUtc = window.StartUtc,
            WindowEndUtc = window.EndUtc,
            IsComplete = withinTolerance,
            IsFinal = sessionState is MarketSessionState.Closed or MarketSessionState.Holiday,
            Status = corrupted
                ? "Observed transaction volume; incomplete detail"
                : baseStatus + (emptySlots.Count > 0 ? $"; {emptySlots.Count} empty 5-sec intervals verified (halt or IB history)" : ""),
        };
    }

    /// <summary>
    /// Covers whole minutes: the start is floored to a minute, and the end is the floored end plus
    /// one minute, so the minute holding the last bar is included. Example: a 09:30:00–15:59:55
    /// window gives 09:30 to 16:00, a duration of 6 h 30 min.
    /// </summary>
    public static HistoricalRealtimeBarBackfillRequest CreateMinuteValidationRequest(
        ResolvedInstrument instrument, IntradayRealtimeBarBackfillWindow window)
    {
        var start = FloorToMinute(window.StartUtc);
        var end = FloorToMinute(window.EndUtc) + MinuteInterval;
        var duration = end - start;
        if (duration < MinimumRequestDuration) {
            duration = MinimumRequestDuration;
            end = start + duration;
        }
        return new HistoricalRealtimeBarBackfillRequest {
            InstrumentKey = instrument.StableKey,
            EndTimestampUtc = end,
            Duration = duration,
            BarSize = "1 min",
            WhatToShow = "TRADES",
            UseRegularTradingHours = false,
            DateFormat = 1,
            TimeZoneId = window.TimeZoneId,
            Reason = MinuteValidationOperation,
        };
    }

    /// <summary>
    /// Counts distinct aligned slots from complete bars only, then returns on the first problem
    /// found. An empty archive requests the whole window. A late first bar requests only the
    /// opening gap. An early last bar requests only the closing gap. Otherwise the first interior
    /// gap is requested if the missing count exceeds the allowance.
    /// </summary>
    public static IntradayRealtimeBarBackfillDecision Evaluate(
        ResolvedInstrument instrument,
        IntradayRealtimeBarBackfillWindow window,
        IReadOnlyList<RealtimeBarSnapshot> existingBars
    ) {
        var existingTimestamps = existingBars
            .Where(MarketBarQuality.IsComplete)
            .Where(bar => bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc <= window.EndUtc)
            .Select(bar => AlignDown(bar.TimestampUtc.ToUniversalTime()))
            .Distinct()
            .Order()
            .ToArray();
        var existingSet = existingTimestamps.ToHashSet();
        if (existingTimestamps.Length == 0) {
            // The expected count is passed twice because, with no bars stored, every expected bar
            // is also missing.
            return new IntradayRealtimeBarBackfillDecision(CreateRequest(instrument, window), 0, ComputeExpectedBarCount(window), ComputeExpectedBarCount(window), 0, null, null, window.StartUtc, window.EndUtc, IsComplete: false, Reason: "archive empty");
        }

        var firstBar = existingTimestamps[0];
        var lastBar = existingTimestamps[^1];
        var expectedCount = ComputeExpectedBarCount(window);
        var existingCount = existingTimestamps.Length;
        var missingCount = Math.Max(0, expectedCount - existingCount);
        var allowedMissingCount = ComputeAllowedMissingCount(expectedCount);
        if (firstBar > window.StartUtc + OpeningCoverageTolerance) {
            // The gap ends one interval before the first stored bar. Example: a window starting
            // 09:30:00 with first bar 09:31:00 requests 09:30:00–09:30:55.
            var openingGapWindow = new IntradayRealtimeBarBackfillWindow(window.StartUtc, firstBar - BarInterval, window.TimeZoneId);
            return new IntradayRealtimeBarBackfillDecision(
                CreateRequest(instrument, openingGapWindow),
                existingCount,
                expectedCount,
                missingCount,
                allowedMissingCount,
                firstBar,
                lastBar,
                window.StartUtc,
                window.EndUtc,
                IsComplete: false,
                Reason: "first bar after opening tolerance");
        }

        // Checked only after the opening gap, so a single call never asks for both ends at once.
        if (lastBar < window.EndUtc - EndCoverageTolerance) {
            var closingGapWindow = new IntradayRealtimeBarBackfillWindow(lastBar + BarInterval, window.EndUtc, window.TimeZoneId);
            return new IntradayRealtimeBarBackfillDecision(
                CreateRequest(instrument, closingGapWindow),
                existingCount,
                expectedCount,
                missingCount,
                allowedMissingCount,
                firstBar,
                lastBar,
                window.StartUtc,
                window.EndUtc,
                IsComplete: false,
                Reason: "last bar before end tolerance");
        }

        // Both tests above have passed by this point, so these values bound the range the stored
        // bars actually span within the window.
        var effectiveStartUtc = firstBar > window.StartUtc ? firstBar : window.StartUtc;
        var effectiveEndUtc = lastBar < window.EndUtc ? lastBar : window.EndUtc;
        var effectiveWindow = new IntradayRealtimeBarBackfillWindow(effectiveStartUtc, effectiveEndUtc, window.TimeZoneId);
        var effectiveExpectedCount = ComputeExpectedBarCount(effectiveWindow);
        var effectiveExistingCount = existingTimestamps.Count(timestamp => timestamp >= effectiveStartUtc && timestamp <= effectiveEndUtc);
        var effectiveMissingCount = Math.Max(0, effectiveExpectedCount - effectiveExistingCount);
        var effectiveAllowedMissingCount = ComputeAllowedMissingCount(effectiveExpectedCount);

        // The allowance is always zero, so any single missing slot leads to a request below.
        if (effectiveExpectedCount <= 0 || effectiveMissingCount <= effectiveAllowedMissingCount) {
            return new IntradayRealtimeBarBackfillDecision(
                null,
                effectiveExistingCount,
                effectiveExpectedCount,
                effectiveMissingCount,
                effectiveAllowedMissingCount,
                firstBar,
                lastBar,
                effectiveStartUtc,
                effectiveEndUtc,
                IsComplete: true,
                Reason: effectiveMissingCount == 0 ? "archive complete" : "archive within tolerance");
        }

        var gapWindow = FindFirstMissingWindow(existingSet, effectiveStartUtc, effectiveEndUtc, window.TimeZoneId);
        // Falls back to requesting the whole window if no gap was found on the grid. That can
        // happen when the effective start is not aligned to a 5-second step.
        var gapRequest = gapWindow is null ? CreateRequest(instrument, window) : CreateRequest(instrument, gapWindow.Value);
        return new IntradayRealtimeBarBackfillDecision(
            gapRequest,
            effectiveExistingCount,
            effectiveExpectedCount,
            effectiveMissingCount,
            effectiveAllowedMissingCount,
            firstBar,
            lastBar,
            effectiveStartUtc,
            effectiveEndUtc,
            IsComplete: false,
            Reason: "archive incomplete");
    }

    /// <summary>
    /// A session's UTC start and end as parsed from the schedule string.
    /// </summary>
    private readonly record struct ScheduleWindow(DateTimeOffset StartUtc, DateTimeOffset EndUtc);
    /// <summary>
    /// Counts of missing 5-second slots confirmed by matching 1-minute volume, and of minutes whose
    /// volume disagreed.
    /// </summary>
    private readonly record struct MinuteValidationSummary(int ValidatedMissingBarCount, int MismatchedMinuteCount) {
        public static MinuteValidationSummary Empty { get; } = new(0, 0);
    }

    /// <summary>
    /// Scans slots from the start and returns the first run of absent timestamps, stopping at the
    /// next present one. Example: with :00 and :05 present, :10 and :15 absent and :20 present, it
    /// returns :10–:15. It returns null if nothing is missing.
    /// </summary>
    private static IntradayRealtimeBarBackfillWindow? FindFirstMissingWindow(
        IReadOnlySet<DateTimeOffset> existingTimestamps,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string timeZoneId)
    {
        DateTimeOffset? gapStart = null;
        DateTimeOffset? gapEnd = null;
        for (var timestamp = startUtc; timestamp <= endUtc; timestamp += BarInterval) {
            if (existingTimestamps.Contains(timestamp)) {
                if (gapStart is not null)
                    break;

                continue;
            }

            gapStart ??= timestamp;
            gapEnd = timestamp;
        }

        return gapStart is not null && gapEnd is not null
            ? new IntradayRealtimeBarBackfillWindow(gapStart.Value, gapEnd.Value, timeZoneId)
            : null;
    }

    /// <summary>
    /// Bar times are start times, so one interval is added to the window end to include the last
    /// bar. Example: a gap of 09:30:10–09:30:15 gives end 09:30:20 and duration 10 s. That is
    /// raised to 60 s, which moves the end to 09:31:10.
    /// </summary>
    private static HistoricalRealtimeBarBackfillRequest CreateRequest(
        ResolvedInstrument instrument,
        IntradayRealtimeBarBackfillWindow window)
    {
        var end = window.EndUtc + BarInterval;
        var duration = end - window.StartUtc;
        if (duration < MinimumRequestDuration) {
            duration = MinimumRequestDuration;
            end = window.StartUtc + duration;
        }

        return new HistoricalRealtimeBarBackfillRequest {
            InstrumentKey = instrument.StableKey,
            EndTimestampUtc = end,
            Duration = duration,
            BarSize = "5 secs",
            WhatToShow = "TRADES",
            UseRegularTradingHours = false,
            DateFormat = 1,
            TimeZoneId = window.TimeZoneId,
            Reason = Operation,
        };
    }

    /// <summary>
    /// Always zero, so completeness requires every expected slot to be present.
    /// </summary>
    private static int ComputeAllowedMissingCount(int expectedCount)
    {
        return 0;
    }

    /// <summary>
    /// For each minute that overlaps the window, this counts the expected and stored 5-second slots
    /// in it, skipping verified-empty ones. If slots are missing and the 1-minute TRADES bar for
    /// that minute has exactly the stored volume, the missing slots are counted as validated;
    /// otherwise the minute counts as one mismatch.
    /// </summary>
    private static MinuteValidationSummary ValidateMissingBars(
        IntradayRealtimeBarBackfillWindow window,
        IReadOnlyDictionary<DateTimeOffset, RealtimeBarSnapshot> fiveSecondBars,
        IReadOnlyList<HistoricalBarSnapshot> historicalBars,
        IReadOnlySet<DateTimeOffset>? emptySlots = null)
    {
        if (historicalBars.Count == 0)
            return MinuteValidationSummary.Empty;

        var minuteBars = historicalBars
            .Where(bar => bar.BarSize.Equals("1 min", StringComparison.OrdinalIgnoreCase)
                          && bar.WhatToShow.Equals("TRADES", StringComparison.OrdinalIgnoreCase))
            .GroupBy(bar => FloorToMinute(bar.TimestampUtc.ToUniversalTime()))
            .ToDictionary(group => group.Key, group => group.OrderByDescending(bar => bar.TimestampUtc).First());
        if (minuteBars.Count == 0)
            return MinuteValidationSummary.Empty;

        var validated = 0;
        var mismatched = 0;
        for (var minute = FloorToMinute(window.StartUtc); minute <= FloorToMinute(window.EndUtc); minute += MinuteInterval) {
            // The last 5-second slot of a minute starts at +55 s. Both ends are clamped to the
            // window for partial first and last minutes.
            var minuteEnd = Min(minute + TimeSpan.FromSeconds(55), window.EndUtc);
            var minuteStart = minute < window.StartUtc ? window.StartUtc : minute;
            if (minuteEnd < minuteStart)
                continue;

            var expected = 0;
            var observed = 0;
            long observedVolume = 0;
            for (var timestamp = AlignUp(minuteStart); timestamp <= minuteEnd; timestamp += BarInterval) {
                if (emptySlots?.Contains(timestamp) == true) continue;
                expected++;
                if (!fiveSecondBars.TryGetValue(timestamp, out var fiveSecondBar)) continue;
                observed++;
                observedVolume += fiveSecondBar.Volume;
            }

            var missing = expected - observed;
            if (missing <= 0 || !minuteBars.TryGetValue(minute, out var minuteBar)) continue;
            // Example: a minute has 12 slots and 10 are stored, summing to 500. A 1-minute bar of
            // 500 validates the 2 missing slots; a bar of 520 counts as one mismatch.
            if (minuteBar.Volume == observedVolume)
                validated += missing;
            else
                mismatched++;
        }

        return new MinuteValidationSummary(validated, mismatched);
    }

    /// <summary>
    /// Both ends are inclusive bar start times. Example: 09:30:00–09:30:55 is 55 s / 5 s = 11, plus
    /// 1, giving 12. A reversed window yields 0.
    /// </summary>
    public static int ComputeExpectedBarCount(IntradayRealtimeBarBackfillWindow window)
    {
        if (window.EndUtc < window.StartUtc)
            return 0;

        return (int)((window.EndUtc - window.StartUtc).Ticks / BarInterval.Ticks) + 1;
    }

    /// <summary>
    /// Parses entries of the form yyyyMMdd:ranges separated by ';', where the ranges are
    /// comma-separated HHmm-HHmm pairs or CLOSED. Malformed segments and ranges are skipped without
    /// an error.
    /// </summary>
    private static IEnumerable<ScheduleWindow> ParseWindows(string? schedule, TimeZoneInfo timeZone)
    {
        if (string.IsNullOrWhiteSpace(schedule)) yield break;
        foreach (var segment in schedule.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            // Only the first colon separates the segment date, so a range endpoint can carry its
            // own date prefix.
            var separator = segment.IndexOf(':', StringComparison.Ordinal);
            if (separator <= 0 || separator == segment.Length - 1 || !TryParseDate(segment[..separator], out var segmentDate)) continue;
            var values = segment[(separator + 1)..];
            if (values.Equals("CLOSED", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var window in values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                if (!TryParseWindow(segmentDate, window, timeZone, out var start, out var end)) continue;
                yield return new ScheduleWindow(start.ToUniversalTime(), end.ToUniversalTime());
            }
        }
    }

    private static bool TryParseWindow(DateOnly segmentDate, string window, TimeZoneInfo timeZone,
        out DateTimeOffset start, out DateTimeOffset end)
    {
        start = default;
        end = default;
        // Splits on the first '-' only. If the end falls before the start, it is moved to the next
        // day to represent an overnight session.
        var range = window.Split('-', 2, StringSplitOptions.TrimEntries);
        if (range.Length != 2 || !TryParseSchedulePoint(segmentDate, range[0], timeZone, out start)
            || !TryParseSchedulePoint(segmentDate, range[1], timeZone, out end))
            return false;
        if (end < start) end = end.AddDays(1);
        return true;
    }

    /// <summary>
    /// Accepts either HHmm or yyyyMMdd:HHmm; without a date prefix, the segment's date is used.
    /// </summary>
    private static bool TryParseSchedulePoint(DateOnly fallbackDate, string value, TimeZoneInfo timeZone,
        out DateTimeOffset point)
    {
        point = default;
        var normalized = value.Trim();
        DateOnly date;
        string time;
        var separator = normalized.IndexOf(':', StringComparison.Ordinal);
        if (separator > 0) {
            if (!TryParseDate(normalized[..separator], out date)) return false;
            time = normalized[(separator + 1)..];
        } else {
            date = fallbackDate;
            time = normalized;
        }
        // Requires exactly four digits. NumberStyles.None rejects signs and whitespace, and the
        // range checks reject values such as 2460.
        if (time.Length != 4
            || !int.TryParse(time[..2], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(time[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || hours is < 0 or > 23 || minutes is < 0 or > 59) return false;
        var local = new DateTime(date.Year, date.Month, date.Day, hours, minutes, 0, DateTimeKind.Unspecified);
        // The offset is the zone's offset for that local wall-clock time, so daylight-saving
        // changes are reflected per date.
        point = new DateTimeOffset(local, timeZone.GetUtcOffset(local));
        return true;
    }

    private static bool TryParseDate(string value, out DateOnly date)
    {
        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) {
            date = DateOnly.FromDateTime(parsed);
            return true;
        }
        date = default;
        return false;
    }

    /// <summary>
    /// Returns the liquid hours only when extended sessions are enabled, the calendar does not
    /// itself recover extended hours, and both hour strings are present. In every other case it
    /// defers to the acquisition schedule.
    /// </summary>
    private static string? RecoverySchedule(ResolvedInstrument instrument, QuoteFeedPreferences feeds)
    {
        if (!feeds.ExtendedSessionEnabled
            || InstrumentSessionCalendar.RecoversExtendedHours(instrument)
            || string.IsNullOrWhiteSpace(instrument.TradingHours)
            || string.IsNullOrWhiteSpace(instrument.LiquidHours))
            return InstrumentAcquisitionHours.Schedule(instrument, feeds);
        return instrument.LiquidHours;
    }

    /// <summary>
    /// Stocks prefer liquid hours. Other types prefer trading hours and fall back to liquid hours,
    /// which may be null and then yields no windows.
    /// </summary>
    private static string? ResolveSchedule(ResolvedInstrument instrument)
    {
        if (instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(instrument.LiquidHours))
            return instrument.LiquidHours;

        return string.IsNullOrWhiteSpace(instrument.TradingHours)
            ? instrument.LiquidHours
            : instrument.TradingHours;
    }

    /// <summary>
    /// Rounds up to the next 5-second boundary in UTC ticks and returns a zero-offset value.
    /// Example: 09:30:01 becomes 09:30:05, while 09:30:05 stays as it is.
    /// </summary>
    private static DateTimeOffset AlignUp(DateTimeOffset timestamp)
    {
        var ticks = (timestamp.UtcTicks + BarInterval.Ticks - 1) / BarInterval.Ticks * BarInterval.Ticks;
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// <summary>
    /// Truncates to the 5-second boundary at or before the time. Example: 09:30:04.9 becomes
    /// 09:30:00.
    /// </summary>
    private static DateTimeOffset AlignDown(DateTimeOffset timestamp)
    {
        var ticks = timestamp.UtcTicks / BarInterval.Ticks * BarInterval.Ticks;
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// <summary>
    /// Truncates to the start of the UTC minute; the 1-minute bars are keyed by this value.
    /// </summary>
    private static DateTimeOffset FloorToMinute(DateTimeOffset timestamp)
    {
        var utc = timestamp.ToUniversalTime();
        var ticks = utc.Ticks / MinuteInterval.Ticks * MinuteInterval.Ticks;
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// <summary>
    /// When the two values are equal, the left one is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left <= right ? left : right;
}
