namespace DorneRa.Domain;

/// <summary>
/// Names the persisted authority that lets strategy mandates submit or later close
/// exact paper positions without the independent order and closure affordances.
/// </summary>
public enum PaperSessionConsentScope
{
    /// <summary>Activated/unexpired strategy findings and scheduled-close mandates.</summary>
    StrategyMandate
}
