/*
 * Holds one per-instrument snapshot of runtime metrics and alert flags as init-only properties of
 * a sealed record, so callers build a changed snapshot with a with expression instead of mutating
 * it. Record equality compares every property.
 */
namespace DorneRa.Domain;

/// <summary>
/// Holds the generated metrics and states for a specific instrument at runtime.
/// </summary>
public sealed record InstrumentRuntimeIndicators
{
    /// <summary>
    /// Reference-type members default to empty values rather than null, so an instance created
    /// without initializers reads safely.
    /// </summary>
    public string InstrumentKey { get; init; } = string.Empty;
    public decimal SpreadPoints { get; init; }
    public decimal SpreadPercent { get; init; }
    public ReconstructedVolumeSnapshot DayVolume { get; init; } = ReconstructedVolumeSnapshot.Empty;
    public decimal VolumeRate { get; init; }
    public long SessionTradeCount { get; init; }
    /// <summary>
    /// Nullable metrics default to null, which keeps "not computed" distinct from a real zero.
    /// </summary>
    public decimal? SessionTradesPerMinute { get; init; }
    public decimal AverageTradeSize { get; init; }
    public TimeSpan? AverageTimeBetweenTrades { get; init; }
    public decimal? InstantTrend { get; init; }
    public decimal? MainTrend { get; init; }
    public bool MainTrendUsesBase100 { get; init; }
    public string RelativeStrengthAnchorId { get; init; } = string.Empty;
    public decimal? SourceBase100 { get; init; }
    public decimal? BenchmarkBase100 { get; init; }
    public bool RelativeStrengthNewHigh { get; init; }
    public bool RelativeStrengthNewLow { get; init; }
    public string RelativeStrengthStatus { get; init; } = string.Empty;
    /// <summary>
    /// Record equality compares this list by reference, so two snapshots match only when they share
    /// the same list instance.
    /// </summary>
    public IReadOnlyList<RelativeStrengthPoint> RelativeStrengthPoints { get; init; } =
        Array.Empty<RelativeStrengthPoint>();
    public bool NewHigh { get; init; }
    public bool NewLow { get; init; }
    /// <summary>
    /// Revision counters start at zero and are plain longs with no bounds checks here.
    /// </summary>
    public long NewHighRevision { get; init; }
    public long NewLowRevision { get; init; }
    public bool BookBlockEventActive { get; init; }
    public bool BookBlockAlertActive { get; init; }
    public bool SpreadLiquidityActive { get; init; }
    public bool SpreadAlertActive { get; init; }
    public bool TapeEventActive { get; init; }
    public bool TapeAlertActive { get; init; }
    public long TapeEventRevision { get; init; }
    public long TapeAlertRevision { get; init; }
    public string BenchmarkInstrumentKey { get; init; } = string.Empty;
    public string BenchmarkDisplaySymbol { get; init; } = string.Empty;
}
