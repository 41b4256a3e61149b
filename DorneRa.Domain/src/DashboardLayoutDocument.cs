/*
 * Holds the dashboard grid width and its tile list. A new document gets five default tiles unless
 * a list is supplied. Each tile's row and column place it on a grid that defaults to six columns.
 */
namespace DorneRa.Domain;

/// <summary>The dashboard grid and the indicators placed on it.</summary>
public sealed record DashboardLayoutDocument
{
    public int ColumnCount { get; init; } = 6;
    /// <summary>
    /// The initializer calls CreateDefaultIndicators for each instance, so documents never share
    /// one list. An explicitly set list replaces it.
    /// </summary>
    public List<DashboardIndicatorDefinition> Indicators { get; init; } = CreateDefaultIndicators();

    /// <summary>
    /// Row 0 fills exactly: spans 2+2+1+1 cover columns 0 to 5 of the default six-column grid. Feed
    /// health takes columns 0 to 1 of row 1.
    /// </summary>
    public static List<DashboardIndicatorDefinition> CreateDefaultIndicators() =>
    [
        new DashboardIndicatorDefinition
        {
            // The strongest and weakest tiles leave SourceInstrumentKey empty. Feed health leaves
            // both instrument keys and the anchor empty. The delta and high/low tiles share one
            // anchor.
            Id = "fce-ym-delta",
            Label = "FCE vs YM",
            MetricKind = DashboardIndicatorMetricKind.RelativeStrengthDelta,
            SourceInstrumentKey = "FUT:CAC40",
            BenchmarkInstrumentKey = "FUT:YM",
            AnchorId = "fce-ym-0800",
            Row = 0,
            Column = 0,
            ColumnSpan = 2
        },
        new DashboardIndicatorDefinition
        {
            Id = "fce-ym-highlow",
            Label = "FCE vs YM High/Low",
            MetricKind = DashboardIndicatorMetricKind.RelativeStrengthHighLow,
            SourceInstrumentKey = "FUT:CAC40",
            BenchmarkInstrumentKey = "FUT:YM",
            AnchorId = "fce-ym-0800",
            Row = 0,
            Column = 2,
            ColumnSpan = 2
        },
        new DashboardIndicatorDefinition
        {
            Id = "fr-strongest-vs-fce",
            Label = "Strongest non-USD vs FCE",
            MetricKind = DashboardIndicatorMetricKind.StrongestRelativeStrength,
            BenchmarkInstrumentKey = "FUT:CAC40",
            AnchorId = "sbf-fce-0900",
            Row = 0,
            Column = 4
        },
        new DashboardIndicatorDefinition
        {
            Id = "fr-weakest-vs-fce",
            Label = "Weakest non-USD vs FCE",
            MetricKind = DashboardIndicatorMetricKind.WeakestRelativeStrength,
            BenchmarkInstrumentKey = "FUT:CAC40",
            AnchorId = "sbf-fce-0900",
            Row = 0,
            Column = 5
        },
        new DashboardIndicatorDefinition
        {
            Id = "feed-health",
            Label = "Feed Health",
            MetricKind = DashboardIndicatorMetricKind.FeedHealth,
            Row = 1,
            Column = 0,
            ColumnSpan = 2
        }
    ];
}
