namespace DorneRa.Domain;

/// <summary>
/// The only source of dashboard limits and key aliases: editors validate a dashboard here before
/// saving it, and an invalid one is rejected whole.
/// </summary>
public static class DashboardConfiguration
{
    public const int MinimumColumns = 1;
    public const int MaximumColumns = 12;
    public const int MaximumIndicators = 48;

    /// <summary>
    /// Returns the dashboard with ids and labels trimmed and instrument keys in the runtime's
    /// upper-case form. Throws when the grid, an id or a tile position is out of bounds.
    /// </summary>
    public static DashboardLayoutDocument Validate(DashboardLayoutDocument dashboard)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        if (dashboard.ColumnCount is < MinimumColumns or > MaximumColumns)
            throw new ArgumentException($"A dashboard has {MinimumColumns} to {MaximumColumns} columns.");
        var indicators = dashboard.Indicators ?? [];
        if (indicators.Count > MaximumIndicators)
            throw new ArgumentException($"A dashboard holds at most {MaximumIndicators} indicators.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validated = new List<DashboardIndicatorDefinition>(indicators.Count);
        foreach (var indicator in indicators)
        {
            var id = indicator.Id?.Trim() ?? string.Empty;
            if (id.Length == 0 || !ids.Add(id))
                throw new ArgumentException("Every dashboard indicator needs its own id.");
            // A tile must lie inside the grid: for example, in 6 columns a tile at column 5 can
            // only span one column.
            if (indicator.Row < 0 || indicator.Column < 0 || indicator.ColumnSpan < 1
                || indicator.Column + indicator.ColumnSpan > dashboard.ColumnCount)
                throw new ArgumentException($"Indicator {id} lies outside the dashboard grid.");
            validated.Add(indicator with
            {
                Id = id,
                Label = indicator.Label?.Trim() ?? string.Empty,
                SourceInstrumentKey = Key(indicator.SourceInstrumentKey),
                BenchmarkInstrumentKey = Key(indicator.BenchmarkInstrumentKey),
                AnchorId = indicator.AnchorId?.Trim() ?? string.Empty
            });
        }
        return dashboard with { Indicators = validated };
    }

    /// <summary>Runtime keys are trimmed and upper-cased, so "fut:ym " names FUT:YM.</summary>
    private static string Key(string? key) => key?.Trim().ToUpperInvariant() ?? string.Empty;
}
