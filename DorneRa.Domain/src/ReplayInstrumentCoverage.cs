/*
 * Holds one instrument's replay coverage as immutable counts of bars, trades and quotes, with the
 * context variants kept apart, plus bar-quality tallies, the first and last bar times, a status
 * and detail text. Derived members turn the status into a short French label and test the
 * duplicate tallies.
 */
namespace DorneRa.Domain;

public sealed record ReplayInstrumentCoverage
{
    public string InstrumentKey { get; init; } = string.Empty;
    public string DisplaySymbol { get; init; } = string.Empty;
    public IReadOnlyList<DateOnly> MarketDates { get; init; } = Array.Empty<DateOnly>();
    public long BarEvents { get; init; }
    public long ContextBarEvents { get; init; }
    public long UniqueBars { get; init; }
    public long DuplicateBars { get; init; }
    public long ConflictingBars { get; init; }
    /// <summary>
    /// Nullable, so a missing expectation stays distinct from an expectation of zero bars.
    /// </summary>
    public long? ExpectedBars { get; init; }
    public long MissingBars { get; init; }
    public long OutOfSessionBars { get; init; }
    public long OffGridBars { get; init; }
    public long InvalidBars { get; init; }
    public long TradePrints { get; init; }
    public long ContextTradePrints { get; init; }
    public long QuoteEvents { get; init; }
    public long ContextQuoteEvents { get; init; }
    public double? DominantIntervalSeconds { get; init; }
    public long CadenceAnomalies { get; init; }
    public DateTimeOffset? FirstBarUtc { get; init; }
    public DateTimeOffset? LastBarUtc { get; init; }
    public ReplayCoverageStatus Status { get; init; }
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Any status not listed here, including an undefined enum value, falls back to the
    /// unverifiable label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        ReplayCoverageStatus.Complete => "cohérent",
        ReplayCoverageStatus.CompleteWithDuplicates => "cohérent · doublons",
        ReplayCoverageStatus.Incomplete => "incomplet",
        ReplayCoverageStatus.Invalid => "anomalie",
        _ => "non vérifiable"
    };

    /// <summary>
    /// Counts every duplicate, conflicting or not. For example, 4 duplicates that are all
    /// conflicting make this true while the identical check stays false.
    /// </summary>
    public bool HasBarDuplicates => DuplicateBars > 0;
    /// <summary>
    /// True when more duplicate bars were seen than conflicting ones.
    /// </summary>
    public bool HasIdenticalBarDuplicates => DuplicateBars > ConflictingBars;
}
