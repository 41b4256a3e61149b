/*
 * Daily trend statuses; Unknown is the zero default, then Available, then the missing or
 * unavailable cases.
 */
namespace DorneRa.Domain;

public enum DailyTrendStatus
{
    Unknown,
    Available,
    HistoricalPricesMissing,
    HistoricalValueOutOfRange,
    Base100Missing,
    Base100Inconsistent,
    SourceQuoteUnavailable,
    BenchmarkQuoteUnavailable,
    CommonMinuteStale,
}
