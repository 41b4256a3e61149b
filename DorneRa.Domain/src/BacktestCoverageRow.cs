/*
 * Counts replay records per window for one instrument and event kind, with the study receipt span
 * and the widest gap.
 */
namespace DorneRa.Domain;

public sealed record BacktestCoverageRow(
    string InstrumentKey,
    ReplayEventKind Kind,
    long WarmupRecords,
    long StudyRecords,
    long ContextRecords,
    long FutureDatedRecords,
    DateTimeOffset? FirstStudyReceiptUtc,
    DateTimeOffset? LastStudyReceiptUtc,
    TimeSpan MaximumStudyReceiptGap);
