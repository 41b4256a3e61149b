namespace DorneRa.Domain;

/// <summary>
/// One aligned sample of a source instrument's Base-100 value against a benchmark's.
/// </summary>
public sealed record RelativeStrengthPoint
{
    public string SourceInstrumentKey { get; init; } = string.Empty;

    public string BenchmarkInstrumentKey { get; init; } = string.Empty;

    public string AnchorId { get; init; } = string.Empty;

    public DateTimeOffset TimestampUtc { get; init; }

    public DateTimeOffset MarketTimestamp { get; init; }

    public decimal SourceBase100 { get; init; }

    public decimal BenchmarkBase100 { get; init; }

    /// <summary>
    /// Only gap value RelativeStrengthSeries aggregates for current, high and low.
    /// </summary>
    public decimal Delta { get; init; }

    /// <summary>
    /// Stored flags, never computed here from Delta. Producers must set them consistently with the
    /// series.
    /// </summary>
    public bool IsDeltaHigh { get; init; }

    public bool IsDeltaLow { get; init; }
}
