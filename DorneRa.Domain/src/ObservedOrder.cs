namespace DorneRa.Domain;

/// <summary>
/// The latest order-status report the broker sent for one order. Filled and Remaining stay null
/// until a report carries them.
/// </summary>
public sealed record BrokerOrderStatus
{
    public int OrderId { get; init; }
    public long PermanentId { get; init; }
    public int ClientId { get; init; }
    public int ParentId { get; init; }
    public string Status { get; init; } = "";
    public decimal? Filled { get; init; }
    public decimal? Remaining { get; init; }
    public decimal? AverageFillPrice { get; init; }
    public string WhyHeld { get; init; } = "";
}

/// <summary>
/// One order as the ledger observed it: the broker's order, its last status, whether it was seen
/// in the current snapshot, and the quantity and average price explained by executions.
/// </summary>
public sealed record ObservedOrder(
    BrokerOrder Order,
    BrokerOrderStatus? LastStatus,
    bool ObservedInCurrentSnapshot,
    decimal ExecutionQuantity,
    decimal? ExecutionAveragePrice,
    string Message);

/// <summary>One execution report. Quantity is always positive; Side tells the direction.</summary>
public sealed record BrokerExecution
{
    public string ExecutionId { get; init; } = "";
    public string Account { get; init; } = "";
    public ResolvedInstrument Instrument { get; init; } = new();
    public string Side { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal Price { get; init; }
    public long PermanentId { get; init; }
    public int OrderId { get; init; }
    public int ClientId { get; init; }
    public string OrderReference { get; init; } = "";
    public string Exchange { get; init; } = "";
    public string BrokerTime { get; init; } = "";
}

/// <summary>The commission report that belongs to one execution.</summary>
public sealed record BrokerCommission
{
    public string ExecutionId { get; init; } = "";
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
    public decimal? BrokerRealizedPnl { get; init; }
}

/// <summary>
/// An execution with its commission. Superseded marks a corrected execution whose later revision
/// replaces it.
/// </summary>
public sealed record ObservedExecution(BrokerExecution Execution, BrokerCommission? Commission, bool Superseded)
{
    public DateTimeOffset FirstReceivedAtUtc { get; init; }
    public long FirstObservationOrdinal { get; init; }
    public string Generation { get; init; } = "";
}
