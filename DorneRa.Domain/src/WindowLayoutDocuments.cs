/*
 * Persisted layout records for the heat map, markets, dashboard, clock, week view and trade
 * windows, with defaults set by initializers. They only hold values: the size and page constants
 * are published for callers, and nothing in these records clamps or validates what is stored.
 */
namespace DorneRa.Domain;

/// <summary>
/// Heat map window: the main position, and the position and size of the alternative (US) map.
/// SchemaV4HiddenQuoteKeys is read once by the schema upgrade and then cleared.
/// </summary>
public sealed record HeatMapLayoutDocument
{
    /// <summary>
    /// Bounds for the alternative map's size; AlternativeWidth and AlternativeHeight are not held
    /// to them by this record.
    /// </summary>
    public const double MinimumAlternativeWidth = 320;
    public const double MaximumAlternativeWidth = 3840;
    public const double MinimumAlternativeHeight = 240;
    public const double MaximumAlternativeHeight = 2160;

    public int? X { get; init; }
    public int? Y { get; init; }
    public int? AlternativeX { get; init; }
    public int? AlternativeY { get; init; }
    public double? AlternativeWidth { get; init; }
    public double? AlternativeHeight { get; init; }
    /// <summary>
    /// Null and an empty list are distinct values here; only the schema upgrade reads this list.
    /// </summary>
    public List<string>? SchemaV4HiddenQuoteKeys { get; init; }
}

/// <summary>Markets window: size, page, sort column and column widths.</summary>
public sealed record MarketsLayoutDocument
{
    public const double MinimumWidth = 480;
    public const double MaximumWidth = 3840;
    public const double DefaultWidth = 760;
    public const double MinimumHeight = 300;
    public const double MaximumHeight = 2160;
    public const double DefaultHeight = 620;
    /// <summary>
    /// Allowed page names; Page is a plain string, so any other value is stored as given.
    /// </summary>
    public const string PageFutures = "Futures";
    public const string PageFrance = "France";
    public const string PageUs = "US";

    public double Width { get; init; } = DefaultWidth;
    public double Height { get; init; } = DefaultHeight;
    public string Page { get; init; } = PageFutures;
    public string SortedColumn { get; init; } = "Name";
    public double SymbolColumnWidth { get; init; } = 90;
    public double NameColumnWidth { get; init; } = 200;
    public double LastColumnWidth { get; init; } = 80;
    public double ChangeColumnWidth { get; init; } = 105;
    public double CloseColumnWidth { get; init; } = 80;
    public double VolumeColumnWidth { get; init; } = 90;
}

/// <summary>
/// Position plus the selected view, which starts as "Opportunities".
/// </summary>
public sealed record FloatingDashboardLayoutDocument
{
    public const string DefaultView = "Opportunities";

    public int? X { get; init; }
    public int? Y { get; init; }
    public string SelectedView { get; init; } = DefaultView;
}

public sealed record FloatingClockLayoutDocument
{
    public int? X { get; init; }
    public int? Y { get; init; }
}

public sealed record FloatingWeekViewLayoutDocument
{
    public int? X { get; init; }
    public int? Y { get; init; }
}

public sealed record FloatingTradeLayoutDocument
{
    /// <summary>
    /// Starts as an empty list, so a new document has no saved trade window positions.
    /// </summary>
    public List<FloatingTradeWindowPosition> Positions { get; init; } = [];
}
