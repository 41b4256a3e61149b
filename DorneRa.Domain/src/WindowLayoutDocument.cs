/*
 * Holds the persisted window layout as a System.Text.Json record: window geometry, workspace pane
 * state, display preferences, per-desk window layouts and nested documents for the heat map,
 * markets and floating windows. System.Text.Json sets only the keys it finds, so each property
 * initializer is the default for an absent key. Nullable settings marked WhenWritingNull are
 * omitted from written JSON until they are assigned.
 */
namespace DorneRa.Domain;

using System.Text.Json.Serialization;

public sealed record WindowLayoutDocument
{
    /// <summary>
    /// Global Events settings. Stored outside <c>DeskWindows</c> so the Events
    /// window always uses the same account/port/group regardless of which
    /// named layout is active.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EventsWindowSettings? EventsSettings { get; init; }

    /// <summary>
    /// Global Debug log settings. Stored outside layouts for the same reason
    /// as <see cref="EventsSettings"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DebugWindowSettings? DebugSettings { get; init; }

    /// <summary>
    /// These defaults survive when the keys are missing, so deserializing an empty JSON object
    /// gives a 1600 by 980 layout.
    /// </summary>
    public double Width { get; init; } = 1600;

    public double Height { get; init; } = 980;

    /// <summary>
    /// X and Y have no initializer, so a layout saved without a position reads back with both null
    /// rather than zero.
    /// </summary>
    public double? X { get; init; }

    public double? Y { get; init; }

    public bool IsMaximized { get; init; }

    public bool DebugWindowOpen { get; init; }

    public double WorkspaceZoom { get; init; } = WorkspacePanelLayout.DefaultWorkspaceZoom;

    public double ToolPaneHeight { get; init; } = WorkspacePanelLayout.DefaultToolPaneHeight;

    /// <summary>Collapsed so the Crop Symbols pane is hidden by default.</summary>
    public bool ToolPaneCollapsed { get; init; } = true;

    /// <summary>Compatibility read for old user layouts.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ToolBarHidden { get; init; }

    /// <summary>
    /// Null and empty stay distinct: an empty list is written as [], while a null list is left out
    /// of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? TrendChannelInstrumentKeys { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? PriceChannelInstrumentKeys { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CardHeaderColorMode? CardHeaderColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CardHeaderContent? CardHeaderContent { get; init; }

    public string SelectedToolTab { get; init; } = "Selection";

    public string SelectedSettingsTab { get; init; } = "Server";

    public string DisplayTimeZoneId { get; init; } = WorkspaceTimeZone.DefaultId;

    public WorkspaceDisplayMode DisplayMode { get; init; } = WorkspaceDisplayMode.FR;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkspaceDisplayProfiles? DisplayProfiles { get; init; }

    public string DisplayProfileSelection { get; init; } = WorkspaceDisplayProfiles.DefaultId;

    /// <summary>
    /// Nested sections start as new instances, so a file without these keys still yields non-null
    /// sections.
    /// </summary>
    public HeatMapLayoutDocument HeatMap { get; init; } = new();

    public bool ReopenWindowsOnStartup { get; init; } = true;

    /// <summary>
    /// Populate makes the deserializer add entries into this case-insensitive dictionary instead of
    /// replacing it. A replacement would use the default case-sensitive comparer, so keys differing
    /// only in case would no longer match one entry.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, DeskWindowLayout> DeskWindows { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public MarketsLayoutDocument Markets { get; init; } = new();

    public FloatingDashboardLayoutDocument FloatingDashboard { get; init; } = new();

    public FloatingClockLayoutDocument FloatingClock { get; init; } = new();

    public FloatingWeekViewLayoutDocument FloatingWeekView { get; init; } = new();

    public FloatingTradeLayoutDocument FloatingTrade { get; init; } = new();
}
