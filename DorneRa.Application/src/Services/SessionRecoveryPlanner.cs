/*
 * Plans recovery of 5-second bar ranges with pure static helpers. `SlotCount` counts 5-second
 * slots, and `CoverageFromBars` merges complete bars into covered intervals. `Missing` subtracts
 * that coverage from a window to yield gaps. `RequestGroups`, `CloudRanges` and `HourChunks` merge
 * or split gaps into request ranges, and `RequestWindow` widens short intervals.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Plans recovery of exact, complete IB 5-second BARS ranges.</summary>
public static class SessionRecoveryPlanner
{
    /// <summary>
    /// Counts 5-second boundaries at or after `from` and before `to`. For example, `from` at 3 s
    /// and `to` at 12 s give ceilings 1 and 3, so 2 slots (starting at 5 s and 10 s). A reversed
    /// interval yields 0.
    /// </summary>
    public static long SlotCount(DateTimeOffset from, DateTimeOffset to)
    {
        long width = TimeSpan.FromSeconds(5).Ticks;
        static long Ceiling(long ticks, long width) => (ticks + width - 1) / width;
        long first = Ceiling(from.UtcTicks, width), last = Ceiling(to.UtcTicks, width);
        return Math.Max(0, last - first);
    }

    public static List<MarketCoverage> CoverageFromBars(int conId, DateTimeOffset to, IEnumerable<RealtimeBarSnapshot> bars)
    {
        var coverage = new List<MarketCoverage>();
        // Only complete bars are used, sorted by start, so merging only needs to look at the last
        // range.
        foreach (DateTimeOffset start in bars.Where(MarketBarQuality.IsComplete).Select(bar => bar.TimestampUtc).Order())
        {
            // Each bar covers 5 seconds, clipped at `to`; bars starting at or after `to` are
            // skipped.
            DateTimeOffset end = start.AddSeconds(5) < to ? start.AddSeconds(5) : to;
            if (end <= start)
                continue;
            // Touching or overlapping bars extend the last range. For example, bars at 10:00:00
            // and 10:00:05 give 10:00:00–10:00:10, and a missing 10:00:10 bar starts a new range.
            if (coverage.Count > 0 && coverage[^1].To >= start)
                coverage[^1] = coverage[^1] with { To = end };
            else coverage.Add(new MarketCoverage(conId, "BARS", start, end, false, null, null, null, null));
        }
        return coverage;
    }

    private static readonly TimeSpan MaxCloudRange = TimeSpan.FromHours(24);

    public static (DateTimeOffset From, DateTimeOffset To) RequestWindow(DateTimeOffset from, DateTimeOffset to)
    {
        if (to <= from)
            throw new ArgumentException("A recovery interval must have positive duration.");
        // Intervals shorter than a minute are widened backward to one minute ending at `to`. For
        // example, 10:00:30–10:00:50 becomes 09:59:50–10:00:50.
        return (to - from < TimeSpan.FromMinutes(1) ? to.AddMinutes(-1) : from, to);
    }

    public static IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> Missing(DateTimeOffset from, DateTimeOffset to, IEnumerable<MarketCoverage> coverage)
    {
        var gaps = new List<(DateTimeOffset, DateTimeOffset)>();
        DateTimeOffset cursor = from;
        // Coverage is swept by start time with a cursor that only moves forward. For example, a
        // 10:00–11:00 window with coverage 10:10–10:20 and 10:15–10:30 yields gaps 10:00–10:10 and
        // 10:30–11:00. Empty coverage yields the whole window.
        foreach (MarketCoverage range in coverage.OrderBy(c => c.From))
        {
            DateTimeOffset start = range.From > cursor ? range.From : cursor;
            DateTimeOffset end = range.To < to ? range.To : to;
            if (end <= cursor || start >= to)
                continue;
            if (start > cursor)
                gaps.Add((cursor, start));
            cursor = end > cursor ? end : cursor;
        }
        if (cursor < to)
            gaps.Add((cursor, to));
        return gaps;
    }

    /// <summary>
    /// Splits a range into one-hour chunks; the first and last chunks come before the middle ones.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> HourChunks(DateTimeOffset from, DateTimeOffset to)
    {
        var result = new List<(DateTimeOffset, DateTimeOffset)>();
        for (DateTimeOffset cursor = from; cursor < to; )
        {
            DateTimeOffset next = cursor.AddHours(1) < to ? cursor.AddHours(1) : to;
            result.Add((cursor, next));
            cursor = next;
        }
        // For example, 10:00–13:30 is ordered as 10–11, 13–13:30, 11–12, 12–13. Fewer than three
        // chunks keep their natural order, and an empty range gives none.
        return result.Count < 3 ? result : [result[0], result[^1], .. result.Skip(1).Take(result.Count - 2)];
    }

    /// <summary>
    /// Groups nearby gaps into ranges of at most one day; a longer gap is split into distinct
    /// one-day cloud ranges.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> CloudRanges(IEnumerable<(DateTimeOffset From, DateTimeOffset To)> gaps)
    {
        var ranges = new List<(DateTimeOffset From, DateTimeOffset To)>();
        foreach ((DateTimeOffset from, DateTimeOffset to) in gaps.OrderBy(g => g.From))
        {
            // A gap joins the last range when it starts within five minutes of that range's end
            // and the merged span stays within 24 hours. Otherwise it is cut into 24-hour pieces,
            // so a 30-hour gap becomes 24 h plus 6 h.
            if (ranges.Count > 0 && from <= ranges[^1].To.AddMinutes(5) && to - ranges[^1].From <= MaxCloudRange)
                ranges[^1] = (ranges[^1].From, to > ranges[^1].To ? to : ranges[^1].To);
            else for (DateTimeOffset cursor = from; cursor < to; cursor += MaxCloudRange)
                    ranges.Add((cursor, cursor + MaxCloudRange < to ? cursor + MaxCloudRange : to));
        }
        return ranges;
    }

    /// <summary>
    /// Joins missing ranges that lie within one minute of each other into fewer request windows.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> RequestGroups(
        IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> gaps)
    {
        var groups = new List<(DateTimeOffset From, DateTimeOffset To)>();
        foreach ((DateTimeOffset from, DateTimeOffset to) in gaps.OrderBy(g => g.From))
        {
            // A gap starting more than one minute after the last group's end opens a new group;
            // groups are never split by length.
            if (groups.Count == 0 || from > groups[^1].To.AddMinutes(1))
            {
                groups.Add((from, to));
                continue;
            }
            groups[^1] = (groups[^1].From, to > groups[^1].To ? to : groups[^1].To);
        }
        return groups;
    }
}
