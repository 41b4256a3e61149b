using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Persisted Market or Header block. Market blocks point to shared panels through
/// InstrumentKey; Header blocks store their own Label and reference-only Instrument.
/// </summary>
public sealed record HeaderBlockDefinition
{
    /// <summary>
    /// With an empty Id, a block cannot be told apart from another block that also has no Id.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Market, Header, Empty, or Break.</summary>
    public string Kind { get; init; } = "Market";

    public int Row { get; init; }

    public double Width { get; init; } = 170;

    public MarketPulseRole Role { get; init; }

    public string InstrumentKey { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Only Header blocks use this, and only as a reference. Market blocks resolve their symbol
    /// through InstrumentKey, and a null value is never written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResolvedInstrument? Instrument { get; init; }
}
