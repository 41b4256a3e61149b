/*
 * Parses optional study-period bounds and checks them against a replay archive's recorded span.
 * ParseUtc turns text into a timestamp, or null when the text is blank. Validate rejects reversed
 * or non-overlapping periods, and CoverageWarnings reports bounds that reach past the archive's
 * first or last record.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class BacktestStudyPeriod
{
    public static DateTimeOffset? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The round-trip "O" format keeps whatever offset the text carries; unlike the next
        // format, it does not convert to UTC.
        if (DateTimeOffset.TryParseExact(value.Trim(), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset)) return offset;
        // Text without an offset is taken as UTC and returned with a zero offset.
        if (DateTimeOffset.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)) return utc;
        throw new ArgumentException("Use UTC dates as yyyy-MM-dd HH:mm:ss, an ISO 8601 round-trip timestamp with offset, or leave the field empty.");
    }

    public static IReadOnlyList<string> CoverageWarnings(ReplayArchiveDescriptor archive, DateTimeOffset? start, DateTimeOffset? end)
    {
        List<string> warnings = [];
        if (start is not null && start.Value < archive.StartUtc)
            warnings.Add("The requested start precedes the earliest selected record; that part of the period is not recorded.");
        if (end is not null && end.Value > archive.EndUtc)
            warnings.Add("The requested end follows the latest selected record; results stop at the last available event.");
        return warnings;
    }

    public static void Validate(ReplayArchiveDescriptor archive, DateTimeOffset? start, DateTimeOffset? end)
    {
        // Equal start and end pass.
        if (start is not null && end is not null && start.Value > end.Value)
            throw new ArgumentException("Study start must not follow study end.");
        // && binds tighter than ||, so this rejects a start after the archive's end or an end
        // before its start.
        if (start is not null && start.Value > archive.EndUtc || end is not null && end.Value < archive.StartUtc)
            throw new ArgumentException("The study period does not overlap the selected recordings.");
    }
}
