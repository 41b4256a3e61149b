namespace DorneRa.Domain;

/// <summary>
/// Describes the paper-trading lifecycle event that mutated a working simulated order or
/// produced an immediate terminal execution decision.
/// </summary>
public enum SimulatedOrderAction
{
    /// <summary>
    /// Accepted is the default; QuantityReduced is separate from Cancelled because the order keeps
    /// working.
    /// </summary>
    Accepted,
    Activated,
    PartiallyFilled,
    Filled,
    Expired,
    Cancelled,
    Triggered,
    Adjusted,
    QuantityReduced,
}
