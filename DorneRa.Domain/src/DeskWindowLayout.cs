namespace DorneRa.Domain;

/// <summary>Persisted placement of a detached desk window.</summary>
public sealed record DeskWindowLayout
{
    /// <summary>
    /// Null size or position means nothing usable was stored, and the window is placed without it.
    /// </summary>
    public double? Width { get; init; }
    public double? Height { get; init; }
    public int? X { get; init; }
    public int? Y { get; init; }
    public bool IsMaximized { get; init; }
    public bool IsOpen { get; init; }
}
