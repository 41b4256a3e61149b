/*
 * Immutable record pairing an instrument key with integer X/Y coordinates.
 */
namespace DorneRa.Domain;

public sealed record FloatingTradeWindowPosition
{
    public string InstrumentKey { get; init; } = string.Empty;

    public int X { get; init; }

    public int Y { get; init; }
}
