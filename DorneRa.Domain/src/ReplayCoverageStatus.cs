namespace DorneRa.Domain;

/// <summary>
/// Indicates whether the stored JSON-lines are definitively complete.
/// </summary>
/// <remarks>
/// The store reports <see cref="Complete"/> only when it can positively see that a compatible
/// bounded lifecycle terminated after every material source stopped and drained --- an abrupt
/// termination already fixes the status above <see cref="Unknown"/>. An unbounded current format
/// therefore remains <see cref="Unknown"/> even if it contains useful data.
/// Exact content equality is reported independently as duplicate evidence. Every valid format or
/// store warns about duplicate bytes and one non-zero logical instant separately; exact equality is
/// allowed because multiple broker sources or concurrent history iterations may receive the same
/// evidence.
/// </remarks>
public enum ReplayCoverageStatus
{
    /// <summary>
    /// Unknown is the default and also the result for unbounded formats. CompleteWithDuplicates
    /// still counts as complete.
    /// </summary>
    Unknown,
    Complete,
    CompleteWithDuplicates,
    Incomplete,
    Invalid
}
