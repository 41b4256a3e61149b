namespace DorneRa.Application.Services;

/// <summary>
/// Classification of an execution within replay contexts.
///
/// Recorded executions are real fills from the recorded session and must be
/// preserved in portfolio projections and P&L calculations. Simulated executions
/// are runtime-only fills generated during approved replay semantics and must
/// be excluded from P&L and reconciliation.
/// </summary>
public enum ReplayExecutionOrigin
{
    /// <summary>
    /// Real fill from the recorded session. Included in all projections.
    /// </summary>
    Recorded,

    /// <summary>
    /// Simulated fill from replay runtime. Excluded from P&L and reconciliation.
    /// </summary>
    Simulated,
}
