namespace DorneRa.Domain;

/// <summary>
/// Durable lifecycle of one paper amendment or cancellation-and-replacement attempt.
/// </summary>
/// <remarks>
/// The first transmission claim must precede the actual amendment or cancellation. Later
/// replacement or protection submissions consume fresh order identifiers. Uncertainty is
/// terminal and requires exact reconciliation with historical or open orders and executions.
/// No state means the current working order was amended in place or definitively replaced.
/// </remarks>
public enum OrderAmendmentState
{
    /// <summary>
    /// Listed states follow the durable lifecycle: Prepared, then TransmissionClaimed before any
    /// send, then SentAwaitingBroker. Uncertain is terminal and is never retried automatically.
    /// </summary>
    Prepared,
    TransmissionClaimed,
    SentAwaitingBroker,
    Uncertain,
    /// <summary>History proves only that every requested value matched; it does not identify a
    /// same-quantity successor, so it is not a replacement or new protection confirmation.</summary>
    ObservedRequestedParameters,
    /// <summary>
    /// This terminal state, Discarded and StoppedBeforeSend all end the attempt without a confirmed
    /// successor.
    /// </summary>
    TerminalBeforeConfirmation,
    Discarded,
    StoppedBeforeSend,
    /// <summary>A partial fill, quantity-reduced cancellation, or separate fill invalidated exact
    /// successor identification and still requires operator comparison.</summary>
    ObservedRebalancedQuantity
}
