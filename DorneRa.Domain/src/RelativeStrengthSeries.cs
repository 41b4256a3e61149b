using System.Linq;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Derived relative-strength delta history of a source instrument against a benchmark,
/// built from the two <see cref="Base100Series"/>.
/// </summary>
public sealed record RelativeStrengthSeries
{
    public DateOnly? MarketDate { get; init; }

    /// <summary>Anchor both series share.</summary>
    public Base100Anchor? Anchor { get; init; } = new();

    public string SourceInstrumentKey { get; init; } = string.Empty;

    public string BenchmarkInstrumentKey { get; init; } = string.Empty;

    public Base100Series SourceSeries { get; init; } = new();

    public Base100Series BenchmarkSeries { get; init; } = new();

    /// <summary>Relative-strength points in series order.</summary>
    public IReadOnlyList<RelativeStrengthPoint> Points { get; init; }
        = Array.Empty<RelativeStrengthPoint>();

    /// <summary>Non-empty when data for either series is missing.</summary>
    public string MissingDataMessage { get; init; } = string.Empty;

    /// <summary>
    /// Checks only the two anchors; it can be true while Points is still empty, so deltas may
    /// remain null.
    /// </summary>
    [JsonIgnore]
    public bool IsReady => SourceSeries.AnchorFound && BenchmarkSeries.AnchorFound;

    /// <summary>
    /// Last point in series order, not the latest timestamp; callers must keep Points ordered.
    /// </summary>
    [JsonIgnore]
    public decimal? CurrentDelta => Points.Count == 0 ? null : Points[^1].Delta;

    /// <summary>
    /// Max and Min throw on an empty sequence, so an empty Points list yields null instead.
    /// </summary>
    [JsonIgnore]
    public decimal? HighDelta => Points.Count == 0
        ? null
        : Points.Max(point => point.Delta);

    [JsonIgnore]
    public decimal? LowDelta => Points.Count == 0
        ? null
        : Points.Min(point => point.Delta);
}
