using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// One dashboard indicator. Blank numeric fields carry the precise reason stored in
/// Status and Detail; consumers must not interpret an unused default as zero.
/// </summary>
public sealed record MarketDashboardMetric(
    DashboardIndicatorDefinition Definition,
    MarketDashboardStatus Status,
    string Detail,
    string SourceKey = "",
    string BenchmarkKey = "",
    string AnchorId = "",
    decimal? Value = null,
    decimal? Low = null,
    decimal? High = null,
    DateTimeOffset? AsOfUtc = null,
    int EligibleCount = 0,
    int CandidateCount = 0);

/// <summary>
/// PositionUtc is held separately from each metric's AsOfUtc, which stays null when the metric has
/// no value.
/// </summary>
public sealed record MarketDashboardSnapshot(
    DateTimeOffset PositionUtc,
    IReadOnlyList<MarketDashboardMetric> Metrics);
