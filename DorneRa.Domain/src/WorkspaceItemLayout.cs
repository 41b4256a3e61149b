/*
 * Immutable records describe how workspace items and instrument panels are sized and placed. JSON
 * attributes on the item record control how System.Text.Json writes its optional position and
 * visibility values. Panel layouts hold both coordinates and grid cell placement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// As a record with init-only properties, an instance compares by value and is changed by copying
/// it with a with expression.
/// </summary>
public sealed record WorkspaceItemLayout
{
    public string ItemId { get; init; } = string.Empty;
    public WorkspaceItemKind ItemKind { get; init; }
    public string ReferenceKey { get; init; } = string.Empty;
    /// <summary>
    /// Size defaults come from WorkspacePanelLayout constants, so an item deserialized without
    /// width or height gets that panel size rather than zero.
    /// </summary>
    public double Width { get; init; } = WorkspacePanelLayout.PanelWidth;
    public double Height { get; init; } = WorkspacePanelLayout.PanelHeight;
    public bool AutoHideEnabled { get; init; }
    /// <summary>
    /// Each nullable property below is written under its short JSON name only when it is non-null,
    /// so an unset value produces no key at all rather than a null.
    /// </summary>
    [JsonPropertyName("x")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SchemaV4X { get; init; }
    [JsonPropertyName("y")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SchemaV4Y { get; init; }
    [JsonPropertyName("zIndex")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SchemaV4ZIndex { get; init; }
    [JsonPropertyName("visible")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SchemaV4Visible { get; init; }
    [JsonPropertyName("alternativeX")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SchemaV4AlternativeX { get; init; }
    [JsonPropertyName("alternativeY")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SchemaV4AlternativeY { get; init; }
    [JsonPropertyName("alternativeVisible")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SchemaV4AlternativeVisible { get; init; }
}

public sealed record PanelLayout
{
    public string InstrumentKey { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public int Row { get; init; }
    public int Column { get; init; }
    /// <summary>
    /// Spans default to 1, so a new panel with Row and Column left at 0 fills exactly one cell at
    /// row 0, column 0.
    /// </summary>
    public int RowSpan { get; init; } = 1;
    public int ColumnSpan { get; init; } = 1;
}
