/*
 * Builds the market-pulse strip layout and decides whether an instrument's market is open from
 * schedule strings made of semicolon-separated segments, each a yyyyMMdd date, a colon, then
 * CLOSED or comma-separated start-end windows. MarketPulseLayoutDocument.Normalize merges stored
 * items with six defaults keyed by role and sorts them. MarketSessionResolver parses those
 * segments in the instrument's time zone and compares an instant with liquid and trading hours to
 * choose Open, AfterHours, Closed or Unknown. It also yields ordered UTC session windows per date.
 * Three static concurrent caches hold resolved zones, parsed segments and per-date windows, and
 * the two parse caches are emptied wholesale at their caps.
 */
using System.Globalization;

namespace DorneRa.Domain;

public sealed record MarketPulseLayoutDocument
{
    /// <summary>
    /// Normalize raises BootstrapVersion to at least this value; it never lowers a higher stored
    /// version.
    /// </summary>
    public const int CurrentBootstrapVersion = 2;

    public int BootstrapVersion { get; init; }
    public bool IsVisible { get; init; } = true;
    public List<MarketPulseItemDefinition> Items { get; init; } = [];

    /// <summary>
    /// Each call builds a new list, so callers can change the result without touching later
    /// defaults; display orders run 0 to 5.
    /// </summary>
    public static MarketPulseLayoutDocument CreateDefault() => new()
    {
        BootstrapVersion = CurrentBootstrapVersion,
        Items =
        [
            new() { Role = MarketPulseRole.Cac40, DisplayOrder = 0, DisplayLabel = "CAC 40" },
            new() { Role = MarketPulseRole.DowJones, DisplayOrder = 1, DisplayLabel = "Dow Jones" },
            new() { Role = MarketPulseRole.EurUsd, DisplayOrder = 2, DisplayLabel = "EUR/USD" },
            new() { Role = MarketPulseRole.Oil, DisplayOrder = 3, DisplayLabel = "Oil" },
            new() { Role = MarketPulseRole.Gold, DisplayOrder = 4, DisplayLabel = "Gold" },
            new() { Role = MarketPulseRole.Bitcoin, DisplayOrder = 5, DisplayLabel = "Bitcoin" }
        ]
    };

    public MarketPulseLayoutDocument Normalize()
    {
        var defaults = CreateDefault();
        // Only a document with no items and a version of zero or less takes the defaults list
        // wholesale. Otherwise MergeDefaults appends every default role missing from Items,
        // whatever the version.
        var items = Items.Count == 0 && BootstrapVersion <= 0
            ? defaults.Items
            : MergeDefaults(Items, defaults.Items);
        var version = Math.Max(BootstrapVersion, CurrentBootstrapVersion);
        // The with-expression keeps IsVisible and any other members, and Role breaks ties between
        // equal DisplayOrder values.
        return this with { BootstrapVersion = version, Items = items.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Role).ToList() };
    }

    private static List<MarketPulseItemDefinition> MergeDefaults(
        IReadOnlyList<MarketPulseItemDefinition> current,
        IReadOnlyList<MarketPulseItemDefinition> defaults)
    {
        // If a role appears more than once, only its first item survives. TryAdd never overwrites,
        // so stored items win over defaults for the same role. The caller sorts, so dictionary
        // order does not matter here.
        var byRole = current.GroupBy(item => item.Role).Select(group => group.First()).ToDictionary(item => item.Role);
        foreach (var item in defaults)
            byRole.TryAdd(item.Role, item);
        return byRole.Values.ToList();
    }
}

public static class MarketSessionResolver
{
    /// <summary>
    /// Once a cache reaches its cap it is cleared entirely rather than evicted piecemeal, and later
    /// calls re-parse on demand.
    /// </summary>
    private const int MaxParsedSessionWindows = 4_096;
    private const int MaxParsedSchedules = 1_024;
    /// <summary>
    /// Keyed by the raw schedule text, zone id and date, so the same schedule under a differently
    /// spelled zone id is parsed separately.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Schedule, string TimeZoneId, DateOnly SessionDate), IReadOnlyList<MarketSessionWindow>> ParsedSessionWindows = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Schedule, TimeZoneInfo TimeZone), ScheduleSegment[]> ParsedSchedules = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TimeZoneInfo?> ResolvedTimeZones = new(StringComparer.Ordinal);

    /// <summary>
    /// Liquid hours open gives Open. Liquid not open but trading open gives AfterHours. Either one
    /// Closed gives Closed. An instrument without a zone id, or with a zone that cannot be found,
    /// is Unknown.
    /// </summary>
    public static MarketSessionState Resolve(ResolvedInstrument instrument, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(instrument.TimeZoneId)) return MarketSessionState.Unknown;
        var timeZone = ResolveTimeZone(instrument.TimeZoneId);
        if (timeZone is null) return MarketSessionState.Unknown;
        var hasLiquidHours = !string.IsNullOrWhiteSpace(instrument.LiquidHours);
        var hasTradingHours = !string.IsNullOrWhiteSpace(instrument.TradingHours);
        var liquidState = ResolveSchedule(instrument.LiquidHours, timeZone, nowUtc);
        var tradingState = ResolveSchedule(instrument.TradingHours, timeZone, nowUtc);
        // Without liquid hours the trading-hours state stands alone, and with neither schedule the
        // result is Unknown.
        if (!hasLiquidHours) return hasTradingHours ? tradingState : MarketSessionState.Unknown;
        if (liquidState == MarketSessionState.Open) return MarketSessionState.Open;
        if (tradingState == MarketSessionState.Open) return MarketSessionState.AfterHours;
        if (tradingState == MarketSessionState.Closed || liquidState == MarketSessionState.Closed) return MarketSessionState.Closed;
        return hasTradingHours ? tradingState : liquidState;
    }

    public static IReadOnlyList<MarketSessionWindow> GetRegularSessionWindows(
        ResolvedInstrument instrument,
        DateOnly sessionDate) => GetSessionWindows(instrument.LiquidHours, instrument.TimeZoneId, sessionDate);

    /// <summary>
    /// Trading windows fall back to liquid hours when no trading schedule is given.
    /// </summary>
    public static IReadOnlyList<MarketSessionWindow> GetTradingSessionWindows(
        ResolvedInstrument instrument,
        DateOnly sessionDate) => GetSessionWindows(
            string.IsNullOrWhiteSpace(instrument.TradingHours) ? instrument.LiquidHours : instrument.TradingHours,
            instrument.TimeZoneId,
            sessionDate);

    /// <summary>
    /// Finds which session date owns a timestamp. For a segment 20240102 with window 1800-0200, a
    /// local time of 01:00 on 3 January matches the candidate at offset -1 and returns 2 January.
    /// Candidates are tried from -2 upward, so the earliest matching date wins. If none matches,
    /// the local date is used, or the UTC date when the zone is unknown.
    /// </summary>
    public static DateOnly ResolveTradingSessionDate(ResolvedInstrument instrument, DateTimeOffset timestampUtc)
    {
        var timeZone = ResolveTimeZone(instrument.TimeZoneId);
        if (timeZone is null) return DateOnly.FromDateTime(timestampUtc.UtcDateTime);
        var localDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(timestampUtc, timeZone).DateTime);
        for (var offset = -2; offset <= 2; offset++)
        {
            var candidate = localDate.AddDays(offset);
            var windows = GetTradingSessionWindows(instrument, candidate);
            // Windows are half-open here: a timestamp equal to EndUtc belongs to no window.
            if (windows.Any(window => timestampUtc >= window.StartUtc && timestampUtc < window.EndUtc))
                return candidate;
        }

        return localDate;
    }

    private static IReadOnlyList<MarketSessionWindow> GetSessionWindows(
        string schedule,
        string timeZoneId,
        DateOnly sessionDate)
    {
        var key = (schedule, timeZoneId, sessionDate);
        if (ParsedSessionWindows.TryGetValue(key, out var cachedWindows)) return cachedWindows;
        var parsedWindows = ParseSessionWindows(schedule, timeZoneId, sessionDate);
        if (ParsedSessionWindows.Count >= MaxParsedSessionWindows)
            ParsedSessionWindows.Clear();
        // The whole result is cached, including an empty list for a rejected schedule.
        return ParsedSessionWindows[key] = parsedWindows;
    }

    private static IReadOnlyList<MarketSessionWindow> ParseSessionWindows(
        string schedule,
        string timeZoneId,
        DateOnly sessionDate)
    {
        var timeZone = ResolveTimeZone(timeZoneId);
        if (timeZone is null) return [];
        var windows = new List<MarketSessionWindow>();
        // Segments for other dates are skipped. On the matching date, any window that fails to
        // parse makes the whole day empty. Because empty entries are kept here, a CLOSED body or
        // an empty body also yields no windows.
        foreach (var rawSegment in schedule.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = rawSegment.IndexOf(':');
            if (separator <= 0 || !TryParseDate(rawSegment[..separator], out var segmentDate) || segmentDate != sessionDate) continue;
            foreach (var rawWindow in rawSegment[(separator + 1)..].Split(',', StringSplitOptions.TrimEntries))
            {
                // Zero-length or reversed windows reject the whole day as well.
                if (!TryParseWindow(segmentDate, rawWindow, timeZone, out var start, out var end) || end <= start)
                    return [];
                windows.Add(new MarketSessionWindow(segmentDate, start.ToUniversalTime(), end.ToUniversalTime()));
            }
        }

        var orderedWindows = windows.OrderBy(window => window.StartUtc).ToArray();
        // After sorting by start, each window is compared only with the next one. Touching
        // windows, where one ends exactly as the next starts, are accepted, but any overlap
        // empties the result.
        return orderedWindows.Zip(orderedWindows.Skip(1)).Any(pair => pair.First.EndUtc > pair.Second.StartUtc)
            ? []
            : orderedWindows;
    }

    /// <summary>
    /// Unlike the session-window check, this one is inclusive at both ends. It returns Closed only
    /// if the schedule says something about today, either a CLOSED segment for that date or a
    /// window spanning it. Otherwise it returns Unknown, meaning the schedule does not cover the
    /// date.
    /// </summary>
    private static MarketSessionState ResolveSchedule(string schedule, TimeZoneInfo timeZone, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(schedule)) return MarketSessionState.Unknown;
        // DateTimeOffset comparisons below compare instants, so mixed offsets around a
        // daylight-saving change still compare correctly.
        var local = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        var localDate = DateOnly.FromDateTime(local.DateTime);
        var hasCurrentDateRule = false;
        foreach (var segment in GetScheduleSegments(schedule, timeZone))
        {
            if (segment.Closed)
            {
                hasCurrentDateRule |= segment.Date == localDate;
                continue;
            }

            foreach (var (start, end) in segment.Windows)
            {
                // Start and end carry local wall-clock times in the zone, so an overnight window
                // counts as a rule for both calendar dates it touches.
                hasCurrentDateRule |= DateOnly.FromDateTime(start.DateTime) <= localDate &&
                                      DateOnly.FromDateTime(end.DateTime) >= localDate;
                if (local >= start && local <= end) return MarketSessionState.Open;
            }
        }

        return hasCurrentDateRule ? MarketSessionState.Closed : MarketSessionState.Unknown;
    }

    private static ScheduleSegment[] GetScheduleSegments(string schedule, TimeZoneInfo timeZone)
    {
        var key = (schedule, timeZone);
        if (ParsedSchedules.TryGetValue(key, out var cachedSegments)) return cachedSegments;
        var parsedSegments = ParseScheduleSegments(schedule, timeZone);
        if (ParsedSchedules.Count >= MaxParsedSchedules)
            ParsedSchedules.Clear();
        return ParsedSchedules[key] = parsedSegments;
    }

    /// <summary>
    /// Parsing here is more lenient than ParseSessionWindows: bad windows are dropped one by one
    /// and overlaps are not checked. A segment whose windows all fail is still kept, but with no
    /// windows it never marks a date as covered.
    /// </summary>
    private static ScheduleSegment[] ParseScheduleSegments(string schedule, TimeZoneInfo timeZone)
    {
        var result = new List<ScheduleSegment>();
        foreach (var rawSegment in schedule.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = rawSegment.IndexOf(':', StringComparison.Ordinal);
            // Rejects text with no date before the colon and a colon with nothing after it.
            if (separator <= 0 || separator == rawSegment.Length - 1 || !TryParseDate(rawSegment[..separator], out var segmentDate))
                continue;

            var body = rawSegment[(separator + 1)..];
            // The CLOSED marker is matched case-insensitively and stored as a closed segment with
            // no windows.
            if (body.Equals("CLOSED", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(new ScheduleSegment(segmentDate, true, []));
                continue;
            }

            var windows = new List<(DateTimeOffset Start, DateTimeOffset End)>();
            foreach (var rawWindow in body.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (TryParseWindow(segmentDate, rawWindow, timeZone, out var start, out var end))
                    windows.Add((start, end));
            }

            result.Add(new ScheduleSegment(segmentDate, false, windows.ToArray()));
        }

        return [.. result];
    }

    /// <summary>
    /// Null results are cached too, so an unknown id is not looked up again. Under contention
    /// GetOrAdd may call FindTimeZone more than once for the same id.
    /// </summary>
    public static TimeZoneInfo? ResolveTimeZone(string timeZoneId) => ResolvedTimeZones.GetOrAdd(timeZoneId, FindTimeZone);

    private static TimeZoneInfo? FindTimeZone(string timeZoneId)
    {
        // Only not-found and invalid-zone errors become null; other exceptions from the lookup
        // propagate.
        var normalized = NormalizeIbTimeZoneId(timeZoneId);
        try { return TimeZoneInfo.FindSystemTimeZoneById(normalized); }
        catch (TimeZoneNotFoundException) { return null; }
        catch (InvalidTimeZoneException) { return null; }
    }

    /// <summary>Maps a local calendar date to a UTC window in that timezone.</summary>
    public static (DateTimeOffset StartUtc, DateTimeOffset EndUtc) GetLocalDateUtcWindow(string timeZoneId, DateOnly date)
    {
        // An unknown zone falls back to UTC here rather than returning null.
        var zone = ResolveTimeZone(timeZoneId) ?? TimeZoneInfo.Utc;

        // If local midnight is skipped by a clock change, it steps forward one minute at a time to
        // the first valid local time. A repeated hour takes the larger offset, which is the
        // earlier instant.
        DateTimeOffset Start(DateOnly day)
        {
            var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(local))
                local = local.AddMinutes(1);

            var offset = zone.IsAmbiguousTime(local)
                ? zone.GetAmbiguousTimeOffsets(local).Max()
                : zone.GetUtcOffset(local);
            return new DateTimeOffset(local, offset).ToUniversalTime();
        }

        var start = Start(date);
        // Adding a day to DateOnly.MaxValue would throw, so the end is pinned to
        // DateTimeOffset.MaxValue.
        var end = date == DateOnly.MaxValue ? DateTimeOffset.MaxValue : Start(date.AddDays(1));
        return (start, end);
    }

    /// <summary>
    /// Trims the id and maps a few short aliases to region ids, returning any other value trimmed
    /// but otherwise unchanged.
    /// </summary>
    private static string NormalizeIbTimeZoneId(string timeZoneId) => timeZoneId.Trim() switch
    {
        "EST" => "US/Eastern",
        "CST" => "US/Central",
        "MST" => "US/Mountain",
        "PST" => "US/Pacific",
        "MET" => "Europe/Paris",
        "GB-Eire" => "Europe/London",
        "Hongkong" => "Asia/Hong_Kong",
        "Japan" => "Asia/Tokyo",
        var value => value
    };

    private static bool TryParseWindow(
        DateOnly segmentDate,
        string window,
        TimeZoneInfo timeZone,
        out DateTimeOffset start,
        out DateTimeOffset end)
    {
        start = default;
        end = default;
        // Splits at the first hyphen only. Each endpoint may carry its own yyyyMMdd date before a
        // colon.
        var endpoints = window.Split('-', 2, StringSplitOptions.TrimEntries);
        if (endpoints.Length != 2 ||
            !TryParseSchedulePoint(segmentDate, endpoints[0], timeZone, out start) ||
            !TryParseSchedulePoint(segmentDate, endpoints[1], timeZone, out end))
            return false;
        // An end without its own date that falls before the start is read as the next day. For
        // segment 20240102, 1800-0200 becomes 2 January 18:00 to 3 January 02:00. An end with an
        // explicit date that falls before the start is rejected.
        if (end < start)
        {
            if (endpoints[1].Contains(':') ||
                !TryParseSchedulePoint(segmentDate.AddDays(1), endpoints[1], timeZone, out end))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts HHmm on the fallback date or yyyyMMdd:HHmm. NumberStyles.None and the length check
    /// require exactly four digits with no sign or spaces.
    /// </summary>
    private static bool TryParseSchedulePoint(
        DateOnly fallbackDate,
        string value,
        TimeZoneInfo timeZone,
        out DateTimeOffset point)
    {
        point = default;
        var trimmed = value.Trim();
        DateOnly pointDate;
        string timeValue;
        var timeSeparator = trimmed.IndexOf(':', StringComparison.Ordinal);
        if (timeSeparator > 0)
        {
            if (!TryParseDate(trimmed[..timeSeparator], out pointDate)) return false;
            timeValue = trimmed[(timeSeparator + 1)..];
        }
        else
        {
            pointDate = fallbackDate;
            timeValue = trimmed;
        }

        if (timeValue.Length != 4 ||
            !int.TryParse(timeValue[..2], NumberStyles.None, CultureInfo.InvariantCulture, out var hour) ||
            !int.TryParse(timeValue[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var minute) ||
            hour is < 0 or > 23 ||
            minute is < 0 or > 59)
            return false;
        var local = new DateTime(pointDate.Year, pointDate.Month, pointDate.Day, hour, minute, 0, DateTimeKind.Unspecified);
        // A time that falls in a daylight-saving gap is rejected. A repeated time takes the larger
        // offset, which is its first occurrence.
        if (timeZone.IsInvalidTime(local)) return false;
        var offset = timeZone.IsAmbiguousTime(local)
            ? timeZone.GetAmbiguousTimeOffsets(local).Max()
            : timeZone.GetUtcOffset(local);
        point = new DateTimeOffset(local, offset);
        return true;
    }

    private static bool TryParseDate(string value, out DateOnly date)
    {
        // Requires exactly eight digits in yyyyMMdd order, using the invariant culture.
        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
            return true;
        }

        date = default;
        return false;
    }

    /// <summary>
    /// A closed segment always has an empty Windows array. An open one holds the windows that
    /// parsed, in their local-zone offsets.
    /// </summary>
    private sealed record ScheduleSegment(DateOnly Date, bool Closed, (DateTimeOffset Start, DateTimeOffset End)[] Windows);
}
