namespace DorneRa.Domain;

/// <summary>
/// Protection state of an automatic protective bracket.
/// </summary>
public enum BracketProtectionState
{
    NotEstablished,
    Established,
    FullyProtected,
    PartiallyProtected,
    Unprotected,
    NotTransmitted,
    Unverified,
    AwaitingEntry,
    StopCovered,
    Closed,
    MissingStop,
    ExcessExitQuantity,
    OrphanedExit,
    ExposureMismatch,
    Indeterminate,
    AccountReview,
    Conflict,
    PartiallyConfirmed,
}

/// <summary>
/// One monitor cycle's assessment of an intent's remaining protection.
/// </summary>
public sealed record BracketProtectionAssessment(
    string IntentId,
    BracketProtectionState State,
    decimal? OpenQuantity,
    decimal? StopRemaining,
    decimal? TargetRemaining,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// The listed states do not block new entries: nothing sent, closed, an accepted bracket
    /// awaiting entry, or open exposure covered by its stop. Every other state blocks.
    /// </summary>
    public bool BlocksNewEntries => State switch
    {
        BracketProtectionState.NotEstablished or
        BracketProtectionState.FullyProtected or
        BracketProtectionState.PartiallyProtected or
        BracketProtectionState.Unprotected or
        BracketProtectionState.NotTransmitted or
        BracketProtectionState.Closed or
        BracketProtectionState.AwaitingEntry or
        BracketProtectionState.StopCovered => false,
        _ => true,
    };
}
