namespace DorneRa.Domain;

/// <summary>
/// Durable lifecycle of one operator-prepared paper order reservation. The first
/// transmission claim must precede the actual RPC; bounded uncertainty is terminal for
/// that reservation and never authorizes an automatic repetition on restart.
/// </summary>
public enum OrderIntentState
{
    /// <summary>
    /// Reconciled, Discarded, StoppedBeforeSend and Uncertain end the reservation; none of them
    /// lets a restart submit it again.
    /// </summary>
    Prepared,
    TransmissionClaimed,
    SentAwaitingBroker,
    Uncertain,
    Reconciled,
    Discarded,
    StoppedBeforeSend
}
