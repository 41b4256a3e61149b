namespace DorneRa.Domain;

/// <summary>
/// The evolution of the opening gap --- the level at which a run of like-coloured
/// opens began.
/// </summary>
public enum OpeningGapState
{
    /// <summary>
    /// Unknown is the default, which keeps "not yet evaluated" apart from NoGap.
    /// </summary>
    Unknown,
    NoGap,
    Open,
    PartiallyFilled,
    Filled,
}
