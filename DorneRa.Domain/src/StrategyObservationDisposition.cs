namespace DorneRa.Domain;

/// <summary>
/// Identifies the terminal controlling factor for one observation override --- the outcome
/// when the override, not the strategy rule set, decided whether the pair was active.
/// </summary>
/// <remarks>Not the durable JSONL discriminator:
/// <see cref="StrategyObservationState"/> already owns <c>Observation.frame.State</c>.
/// This value is the <c>ObservationOverride</c> detail's <c>Disposition</c> key only, against the
/// rule-level <see cref="FutureTrendDecisionReason"/>.</remarks>
public enum StrategyObservationDisposition
{
    /// <summary>
    /// Eligible is the only value that lets the pair proceed; the others stop it.
    /// </summary>
    NoSignal,
    Disabled,
    Rejected,
    Eligible
}
