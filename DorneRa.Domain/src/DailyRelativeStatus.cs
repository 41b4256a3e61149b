/*
 * Daily relative statuses; NoBenchmark is the zero default and Available comes last, after every
 * missing or unavailable case.
 */
namespace DorneRa.Domain;

public enum DailyRelativeStatus
{
    NoBenchmark,
    SourceQuoteUnavailable,
    BenchmarkQuoteUnavailable,
    EndDateMismatch,
    SourceCloseUnavailable,
    BenchmarkCloseUnavailable,
    SourceReferenceMissing,
    BenchmarkReferenceMissing,
    ReferenceDateMismatch,
    Available,
}
