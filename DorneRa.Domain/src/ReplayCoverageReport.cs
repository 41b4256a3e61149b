/*
 * Holds a recording's coverage figures: per-instrument entries, market dates and bar event counts,
 * with duplicate checks and instrument lookups answered by scanning the instrument list. A
 * separate record carries a compaction's paths and event counts.
 */
namespace DorneRa.Domain;

/// <summary>Auditable coverage and quality dimensions of an on-disk research recording.</summary>
public sealed record ReplayCoverageReport
{
    /// <summary>
    /// These backing fields start as empty arrays, so a report built without setting these lists
    /// yields empty sequences rather than null.
    /// </summary>
    private readonly IReadOnlyList<ReplayInstrumentCoverage> instruments = Array.Empty<ReplayInstrumentCoverage>();
    private readonly IReadOnlyList<DateOnly> marketDates = Array.Empty<DateOnly>();

    public IReadOnlyList<ReplayInstrumentCoverage> Instruments
    {
        get => instruments;
        init => instruments = value;
    }

    public IReadOnlyList<DateOnly> MarketDates
    {
        get => marketDates;
        init => marketDates = value;
    }

    public long BarEvents { get; init; }
    public long ContextBarEvents { get; init; }
    public long UniqueBars { get; init; }
    public long DuplicateBars { get; init; }
    public long ConflictingBars { get; init; }

    /// <summary>
    /// True if at least one instrument reports identical duplicates; false when the list is empty.
    /// </summary>
    public bool HasIdenticalBarDuplicates =>
        Instruments.Any(item => item.HasIdenticalBarDuplicates);

    /// <summary>
    /// Returns the first case-insensitive match, so "es" finds "ES", or null when no instrument
    /// matches.
    /// </summary>
    public ReplayInstrumentCoverage? Find(string instrumentKey) =>
        Instruments.FirstOrDefault(item =>
            item.InstrumentKey.Equals(instrumentKey, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Result of an atomic always-on tape pruning operation.</summary>
public sealed record ReplayCompactionResult(
    string Path,
    string BackupPath,
    long OriginalEvents,
    long RetainedEvents,
    long RemovedDuplicateEvents,
    long ConflictingBarEvents);
