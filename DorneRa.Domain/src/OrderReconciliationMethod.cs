namespace DorneRa.Domain;

/// <summary>
/// Identifies how a closing order proved the terminal outcome of its entry and protection.
/// The field is additive because earlier liquidation intents are operator-structure proofs.
/// </summary>
public enum OrderReconciliationMethod
{
    /// <summary>
    /// The V1 operator-structure value is first and therefore the default, which applies to older
    /// intents that carry no method.
    /// </summary>
    OperatorStructureV1,
    AutomaticProtectedBracketV1
}
