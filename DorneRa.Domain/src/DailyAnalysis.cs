/*
 * Immutable records for one day of an instrument's prices (all values optional), with the close it
 * was measured against and a nested comparison holding the benchmark's figures for the same day.
 */
namespace DorneRa.Domain;

public sealed record DailyAnalysisRow(
    DateOnly Date,
    decimal? Open,
    decimal? High,
    decimal? Low,
    decimal? Close,
    long? Volume,
    decimal? ChangePercent,
    decimal? RelativeChangePercent,
    bool IsCurrentSession)
{
    public DateOnly? ReferenceDate { get; init; }
    public decimal? ReferenceClose { get; init; }
    public DateTimeOffset? PriceObservedAtUtc { get; init; }
    /// <summary>
    /// Defaults to a new empty instance, so Comparison and Trend stay non-null unless explicitly
    /// set to null.
    /// </summary>
    public DailyRelativeComparison Comparison { get; init; } = new();
    public DailyTrendReading Trend { get; init; } = new();
}

public sealed record DailyRelativeComparison
{
    public DailyRelativeStatus Status { get; init; }
    public string? BenchmarkKey { get; init; }
    public DateOnly? BenchmarkDate { get; init; }
    public DateOnly? BenchmarkReferenceDate { get; init; }
    public decimal? BenchmarkReferenceClose { get; init; }
    public decimal? BenchmarkClose { get; init; }
    public decimal? BenchmarkChangePercent { get; init; }
    public DateTimeOffset? BenchmarkPriceObservedAtUtc { get; init; }
}
