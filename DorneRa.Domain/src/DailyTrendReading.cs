namespace DorneRa.Domain;

/// <summary>A single trend observation for a benchmark, relative to its daily anchor.</summary>
public sealed record DailyTrendReading
{
    /// <summary>
    /// Null when no value has been computed for this observation.
    /// </summary>
    public decimal? Value { get; init; }
    public DailyTrendKind Kind { get; init; }
    public DailyTrendStatus Status { get; init; }
    public DateTimeOffset? ObservedAtUtc { get; init; }
    public string? BenchmarkKey { get; init; }
    public string? AnchorId { get; init; }
    public decimal? SourceBase100 { get; init; }
    public decimal? BenchmarkBase100 { get; init; }
    /// <summary>
    /// Starts as the not-established text, so a reading built without a description still has
    /// readable wording rather than an empty string.
    /// </summary>
    public string Description { get; init; } = "Trend has not been established for this observation.";
}
