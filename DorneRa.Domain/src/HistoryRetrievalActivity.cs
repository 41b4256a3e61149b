/*
 * Value-equal record holding two counts, an optional stage label and an optional timestamp, all
 * defaulting to zero or null.
 */
namespace DorneRa.Domain;

public sealed record HistoryRetrievalActivity(
    long Completed = 0,
    long Total = 0,
    string? Stage = null,
    DateTimeOffset? ResumeAt = null);
