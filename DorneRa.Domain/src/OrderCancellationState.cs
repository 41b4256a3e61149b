namespace DorneRa.Domain;

/// <summary>
/// Durable lifecycle of one paper cancellation attempt. The first transmission claim must
/// precede the actual cancellation RPC.
/// </summary>
/// <remarks>
/// This vocabulary records intent only; none of its states means a broker acknowledgement,
/// a filled execution nor a confirmed terminal order ledger state. Uncertainty is terminal for
/// the attempt and restart never repeats the cancellation automatically.
/// </remarks>
public enum OrderCancellationState
{
    /// <summary>
    /// TransmissionClaimed is persisted before the cancellation RPC. Uncertain, ConfirmedCancelled,
    /// FilledBeforeCancellation, Discarded and StoppedBeforeSend are all terminal for the attempt.
    /// </summary>
    Prepared,
    TransmissionClaimed,
    SentAwaitingBroker,
    Uncertain,
    ConfirmedCancelled,
    FilledBeforeCancellation,
    Discarded,
    StoppedBeforeSend
}
