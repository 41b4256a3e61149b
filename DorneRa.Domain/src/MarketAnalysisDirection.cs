namespace DorneRa.Domain;

/// <summary>
/// Describes the business direction that distinguishes an actionable market-analysis event
/// from neutral regime/session context.
/// </summary>
public enum MarketAnalysisDirection
{
    /// <summary>
    /// None is the default and marks neutral regime or session context rather than an actionable
    /// event.
    /// </summary>
    None,
    Up,
    Down
}
