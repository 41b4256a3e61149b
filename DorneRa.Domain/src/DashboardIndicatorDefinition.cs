/*
 * Immutable description of one dashboard tile: the metric it shows, the instruments and anchor
 * that feed it, and its grid place by row, column and span.
 */
namespace DorneRa.Domain;

/// <summary>Describes one indicator tile and its position in the dashboard grid.</summary>
public sealed record DashboardIndicatorDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public DashboardIndicatorMetricKind MetricKind { get; init; }
    public string SourceInstrumentKey { get; init; } = string.Empty;
    public string BenchmarkInstrumentKey { get; init; } = string.Empty;
    public string AnchorId { get; init; } = string.Empty;
    public int Row { get; init; }
    public int Column { get; init; }
    /// <summary>
    /// A tile built without these setters keeps a span of one column and stays visible.
    /// </summary>
    public int ColumnSpan { get; init; } = 1;
    public bool IsVisible { get; init; } = true;
}
