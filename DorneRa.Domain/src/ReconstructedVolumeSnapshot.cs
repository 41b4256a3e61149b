namespace DorneRa.Domain;

/// <summary>
/// Session-window volume reconstructed from daily bars, together with the
/// observed, expected, verified-empty and missing bar counts for the window.
/// </summary>
public sealed record ReconstructedVolumeSnapshot
{
    /// <summary>
    /// A single shared instance is used for the no-window case, which is safe to share because
    /// every property is init-only.
    /// </summary>
    public static ReconstructedVolumeSnapshot Empty { get; } = new();

    public long TotalVolume { get; init; }

    public int ObservedBars { get; init; }

    public int ExpectedBars { get; init; }

    public int VerifiedEmptyBars { get; init; }

    public int MissingBars { get; init; }

    public DateTimeOffset? WindowStartUtc { get; init; }

    public DateTimeOffset? WindowEndUtc { get; init; }

    public bool IsComplete { get; init; }

    public bool IsFinal { get; init; }

    /// <summary>
    /// This status text is what a default or Empty snapshot reports until a window is assigned.
    /// </summary>
    public string Status { get; init; } = "No volume window";
}
