namespace DorneRa.Domain;

public sealed record BrokerOrder(
    int OrderId,
    int ClientId,
    long PermanentId,
    int ParentId,
    string Account,
    ResolvedInstrument Instrument,
    string Side,
    string OrderType,
    string TimeInForce,
    decimal? Quantity,
    decimal? LimitPrice,
    decimal? StopPrice,
    decimal? TrailingAmount,
    string GoodTillDate,
    string OrderReference,
    string Status,
    bool Completed = false)
{
    // Structured continuity state is deliberately absent from BrokerOrder's
    // constructors. It is attached by successful submit or by the exact, single
    // open-order echo matched with a pending order.
    public string? NativeParametersFingerprint { get; init; } = "";
    /// <summary>
    /// Unlike the constructor fields, these init-only properties can be set only by an object
    /// initializer or a with expression.
    /// </summary>
    public string? NativeQuantityIndependentFingerprint { get; init; } = "";
    public string? NativeParametersIssue { get; init; } = "";
    public decimal? TrailingPercent { get; init; }
    public string? OcaGroup { get; init; } = "";
    /// <summary>
    /// OcaType defaults to 0 and Transmit to false when not set, so an order built from the
    /// constructor alone carries neither.
    /// </summary>
    public int OcaType { get; init; }
    public bool Transmit { get; init; }
    public bool OutsideRegularHours { get; init; }
    public string? BrokerCompletedTime { get; init; } = "";
}
