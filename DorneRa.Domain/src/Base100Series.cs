using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Derived 1-minute Base-100 series for one instrument on one market date.
/// </summary>
public sealed record Base100Series
{
    /// <summary>
    /// Nullable, so a default-constructed series has no date rather than a placeholder date.
    /// </summary>
    public DateOnly? MarketDate { get; init; }

    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>Anchor being tracked.</summary>
    public Base100Anchor Anchor { get; init; } = new();

    /// <summary>The 1-minute bar at the anchor time; null if none matched.</summary>
    public Base100OneMinuteBar? AnchorBar { get; init; }

    /// <summary>Every 1-minute bar for <see cref="MarketDate"/>.</summary>
    public IReadOnlyList<Base100OneMinuteBar> MinuteBars { get; init; }
        = Array.Empty<Base100OneMinuteBar>();

    /// <summary>Base-100 values for this instrument across <see cref="MinuteBars"/>.</summary>
    public IReadOnlyList<Base100SeriesPoint> Points { get; init; }
        = Array.Empty<Base100SeriesPoint>();

    /// <summary>Non-empty when <see cref="AnchorBar"/> is null, e.g. "no bar at 09:30".</summary>
    public string MissingAnchorMessage { get; init; } = string.Empty;

    /// <summary>
    /// Derived from AnchorBar, so it is left out of JSON and recomputed after deserialization. A
    /// missing anchor bar always reads as not found.
    /// </summary>
    [JsonIgnore]
    public bool AnchorFound => AnchorBar is not null;
}
