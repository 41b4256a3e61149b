namespace DorneRa.Domain;

/// <summary>
/// Durable lifecycle of one closing market-order reservation. The first command-channel
/// claim must precede the actual RPC, and bounded uncertainty is terminal for that
/// reservation; restart never repeats the liquidation automatically.
/// </summary>
public enum OrderLiquidationState
{
    /// <summary>
    /// TerminalPartialOrUnfilled groups every broker end short of a full fill, and the operator
    /// must review it because the liquidation is never repeated.
    /// </summary>
    Prepared,
    TransmissionClaimed,
    SentAwaitingBroker,
    Uncertain,
    Filled,
    TerminalPartialOrUnfilled,
    Discarded,
    StoppedBeforeSend
}
