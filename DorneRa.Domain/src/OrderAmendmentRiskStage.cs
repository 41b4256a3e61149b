namespace DorneRa.Domain;

/// <summary>
/// Identifies which durable copy of a paper order-amendment reservation last passed the
/// native-preflight risk gate.
/// </summary>
public enum OrderAmendmentRiskStage
{
    /// <summary>
    /// Stages are listed in the order the gate runs during an amendment.
    /// </summary>
    Preparation,
    AfterNativeReview,
    BeforeClaim,
    BeforeTransport
}
