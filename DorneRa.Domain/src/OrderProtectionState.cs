namespace DorneRa.Domain;

/// <summary>
/// Durable lifecycle of one replacement stop. The first command-channel transmission claim
/// must precede the RPC; uncertainty is terminal for that reservation and restart never
/// repeats a protection order automatically.
/// </summary>
public enum OrderProtectionState
{
    /// <summary>
    /// ObservedProtection means a replacement stop was seen. TerminalBeforeProtection means the
    /// attempt ended without one.
    /// </summary>
    Prepared,
    TransmissionClaimed,
    SentAwaitingBroker,
    Uncertain,
    ObservedProtection,
    TerminalBeforeProtection,
    Discarded,
    StoppedBeforeSend
}
