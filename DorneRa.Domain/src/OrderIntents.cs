/*
 * Records a liquidation of a reconciled entry order and checks that the recorded state and its
 * plan are consistent. Validate runs ValidatePlan first, then checks the intent's identity, its
 * transmission evidence and its observed outcome. ValidatePlan uses Status and Terminal to require
 * an observed, terminal order history whose executions net to the reviewed open quantity. Every
 * rule throws InvalidDataException on the first failure. The protection records pair a liquidation
 * exposure with stop-price data.
 */
namespace DorneRa.Domain;

public sealed record OrderLiquidationIntent
{
    public string Id { get; init; } = "";
    public OrderLiquidationPlan Plan { get; init; } = null!;
    public OrderLiquidationState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TransmissionClaimedAtUtc { get; init; }
    public PaperSessionConsent? PaperConfirmation { get; init; }
    public decimal? ExecutedQuantity { get; init; }
    public decimal? RemainingExposure { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Covers the states from preparation up to awaiting the broker's reply.
    /// </summary>
    public bool IsPending => State is OrderLiquidationState.Prepared or OrderLiquidationState.TransmissionClaimed or OrderLiquidationState.SentAwaitingBroker;
    /// <summary>
    /// False only for Prepared, Discarded and StoppedBeforeSend, so any other state, including a
    /// defined state not listed here, counts as possibly sent.
    /// </summary>
    public bool MayHaveTransmitted => State is not (OrderLiquidationState.Prepared or OrderLiquidationState.Discarded or OrderLiquidationState.StoppedBeforeSend);
}

public static class OrderLiquidationContract
{
    /// <summary>
    /// While the order is not completed, the latest status report's text wins, falling back to the
    /// order's own status when there is no report.
    /// </summary>
    public static string Status(ObservedOrder order) => !order.Order.Completed ? order.LastStatus?.Status ?? order.Order.Status : order.Order.Status;
    /// <summary>
    /// Exact string match: any other text, including a difference in case, counts as not terminal.
    /// </summary>
    public static bool Terminal(ObservedOrder order) => Status(order) is "Filled" or "Cancelled" or "ApiCancelled";

    /// <summary>
    /// A recorded liquidation carries a valid plan whose order reference is its own id. Past
    /// Prepared (unless Discarded) it needs its claim time and a paper confirmation for the same
    /// connection and account; an observed outcome needs its executed and remaining quantities.
    /// </summary>
    public static void Validate(OrderLiquidationIntent intent)
    {
        ValidatePlan(intent.Plan);
        // UpdatedAtUtc may equal CreatedAtUtc but not precede it.
        if (string.IsNullOrWhiteSpace(intent.Id) || intent.Id != intent.Plan.Reference || !Enum.IsDefined(intent.State) ||
            intent.CreatedAtUtc == default || intent.UpdatedAtUtc < intent.CreatedAtUtc)
            throw new InvalidDataException("Invalid liquidation identity, state or time.");
        // Applies to every state except Prepared and Discarded. The consent's account is compared
        // with the parent draft's account.
        if (intent.State is not (OrderLiquidationState.Prepared or OrderLiquidationState.Discarded) &&
            !(intent.TransmissionClaimedAtUtc is { } claimed && claimed != default && intent.PaperConfirmation is { } consent &&
              consent.Connection == intent.Plan.Connection && consent.Account == intent.Plan.Parent.Plan.Draft.Account))
            throw new InvalidDataException("Missing liquidation claim or paper-session evidence.");
        // Filled must coincide with a full fill. For example, with a plan quantity of 10, executed
        // 10 requires Filled and executed 4 requires TerminalPartialOrUnfilled. RemainingExposure
        // only has to be present.
        if (intent.State is OrderLiquidationState.Filled or OrderLiquidationState.TerminalPartialOrUnfilled &&
            (intent.ExecutedQuantity is not { } executed || executed < 0 || executed > intent.Plan.Quantity || intent.RemainingExposure is null ||
             (intent.State == OrderLiquidationState.Filled) != (executed == intent.Plan.Quantity)))
            throw new InvalidDataException("An observed liquidation outcome needs its executed and remaining quantities.");
    }

    public static void ValidatePlan(OrderLiquidationPlan plan)
    {
        // Null-conditional reads mean a missing plan, parent or draft fails the first test below
        // instead of throwing.
        var parent = plan?.Parent; var draft = parent?.Plan?.Draft;
        // Quantities must be whole numbers, and Quantity may not exceed OpenQuantity.
        // AccountPosition carries the entry's sign: a sell entry with 5 open needs -5. At least
        // three prior orders are required. Each must be seen in the current snapshot, be terminal,
        // match its status report's identifiers, and report a fill equal to its execution
        // quantity. A filled order must be fully filled with 0 remaining.
        if (draft?.Instrument is not { } contract || parent?.State != OrderIntentState.Reconciled || !Enum.IsDefined(draft.Direction) || string.IsNullOrWhiteSpace(draft.Account) || contract.ConId <= 0 ||
            string.IsNullOrWhiteSpace(plan.Reference) || plan.Reference.Length > 45 || plan.Connection is null || plan.Connection.Key != parent.Plan.Connection.Key || string.IsNullOrWhiteSpace(plan.TradingGeneration) || plan.ReviewedAtUtc == DateTimeOffset.MinValue ||
            !plan.UnprotectedRiskAcknowledged || plan.Reservation is not { Count: 1, FirstOrderId: >= 0 } || plan.Reservation.ClientId != plan.Connection.ClientId || plan.Connection.ConnectedAtUtc == DateTimeOffset.MinValue || string.IsNullOrWhiteSpace(plan.Connection.Host) ||
            plan.Connection.Port is < 1 or > 65535 || plan.OpenQuantity != decimal.Truncate(plan.OpenQuantity) || plan.Quantity <= 0 || plan.Quantity != decimal.Truncate(plan.Quantity) || plan.OpenQuantity < plan.Quantity ||
            plan.AccountPosition != (draft.Direction == OrderDirection.Buy ? plan.OpenQuantity : -plan.OpenQuantity) ||
            plan.PriorOrders is not { Count: >= 3 } || plan.PriorOrders.Any(item => item?.Order?.Instrument is not { } orderContract || item.LastStatus is null || !item.ObservedInCurrentSnapshot || !Terminal(item) || item.Order.PermanentId <= 0 || item.Order.Account != draft.Account || item.Order.ClientId != plan.Connection.ClientId || orderContract.ConId != contract.ConId ||
                  item.LastStatus.OrderId != item.Order.OrderId || item.LastStatus.PermanentId != item.Order.PermanentId || item.LastStatus.ClientId != item.Order.ClientId || item.LastStatus.ParentId != item.Order.ParentId || item.Order.Quantity is not > 0 ||
                  item.LastStatus.Filled is null or < 0 || item.LastStatus.Filled > item.Order.Quantity || item.LastStatus.Filled != item.ExecutionQuantity ||
                  (Status(item) == "Filled" && (item.LastStatus.Filled != item.Order.Quantity || item.LastStatus.Remaining != 0))))
            throw new InvalidDataException("Liquidation requires an exact terminal order history, signed exposure, one reserved ID and explicit unprotected-position acknowledgement.");
        // Unrelated orders on the same contract and account must also be terminal. Each (ClientId,
        // OrderId) pair must be unique across both lists.
        if (plan.OtherOrders is null || plan.OtherOrders.Any(item => item?.Order?.Instrument is not { } otherContract || !item.ObservedInCurrentSnapshot || !Terminal(item) || item.Order.Account != draft.Account || otherContract.ConId != contract.ConId) || plan.PriorOrders.Concat(plan.OtherOrders).Select(item => (item.Order.ClientId, item.Order.OrderId)).Distinct().Count() != plan.PriorOrders.Count + plan.OtherOrders.Count) throw new InvalidDataException("Other observed orders on this contract must be terminal and separately identified.");
        // The entry is the prior order that carries the parent's id as its reference and the
        // parent's first reserved order id.
        var matches = plan.PriorOrders.Where(item => item.Order.OrderReference == parent.Id && item.Order.OrderId == parent.Plan.Reservation.FirstOrderId).ToArray();
        if (matches.Length != 1) throw new InvalidDataException("One original entry identity is required.");
        var entry = matches[0];
        // The entry's executions minus all other prior executions must equal the open quantity: an
        // entry that bought 10 with later sells of 3 and 2 leaves 5. The entry's side follows the
        // draft direction, and every other prior order has the opposite side. The new reserved id
        // must not already appear among the prior orders.
        if (plan.PriorOrders.Select(item => item.Order.PermanentId).Distinct().Count() != plan.PriorOrders.Count || plan.PriorOrders.Any(item => item.Order.OrderId == plan.Reservation.FirstOrderId) ||
            entry.ExecutionQuantity - plan.PriorOrders.Where(item => item != entry).Sum(item => item.ExecutionQuantity) != plan.OpenQuantity ||
            plan.PriorOrders.Any(item => item.Order.Side != (item == entry ? draft.Direction == OrderDirection.Buy ? "BUY" : "SELL" : draft.Direction == OrderDirection.Buy ? "SELL" : "BUY")))
            throw new InvalidDataException("Liquidation history does not explain the reviewed open exposure.");
    }
}

public sealed record OrderProtectionTarget(decimal Price, OrderIdReservation Reservation);
public sealed record OrderProtectionPlan(OrderLiquidationPlan Exposure, decimal StopPrice, decimal? TrailingAmount, decimal NominalStopRisk)
{
    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OrderProtectionTarget? OcaTarget { get; init; }
}
