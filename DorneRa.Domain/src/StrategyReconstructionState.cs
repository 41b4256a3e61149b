namespace DorneRa.Domain;

/// <summary>
/// Identifies whether a selectable preset uses the implemented Future Trend reference rule,
/// a named fixed-rule variant, a trader-specific manual procedure or an external historical
/// strategy source only.
/// </summary>
public enum StrategyReconstructionState
{
    /// <summary>
    /// MissingRules marks a preset that has no usable rule source.
    /// </summary>
    ImplementedReference,
    ImplementedVariant,
    Manual,
    HistoricalSource,
    MissingRules
}
