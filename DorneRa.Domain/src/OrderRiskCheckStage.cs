namespace DorneRa.Domain;

/// <summary>
/// Identifies which durable copy of a paper-order reservation last passed the native
/// best-mark risk gate before Submit or acknowledgement.
/// </summary>
public enum OrderRiskCheckStage
{
    /// <summary>
    /// Stages are listed in check order; the last passed stage is the one persisted on the
    /// reservation.
    /// </summary>
    Preparation,
    BeforeClaim,
    BeforeTransport
}
