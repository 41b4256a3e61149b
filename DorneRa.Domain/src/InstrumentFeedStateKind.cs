namespace DorneRa.Domain;

/// <summary>Finite quote-feed state for one subscription slot.</summary>
public enum InstrumentFeedStateKind
{
    /// <summary>
    /// Inactive is the default for an unused slot. Delayed and frozen each have their own member,
    /// so a combination is modelled as DelayedFrozen rather than as flags.
    /// </summary>
    Inactive,
    Pending,
    Live,
    Frozen,
    Delayed,
    DelayedFrozen,
    Unsupported,
    Error,
}
