namespace DorneRa.Domain;

/// <summary>
/// Distinguishes a cumulative official RTVolume report from an additive fallback update.
/// </summary>
public enum RtVolumeObservationKind
{
    /// <summary>
    /// Unknown is the default; Snapshot is cumulative and must not be summed the way Incremental
    /// updates are.
    /// </summary>
    Unknown,
    Snapshot,
    Incremental
}
