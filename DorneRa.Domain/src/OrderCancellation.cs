/*
 * Records a reviewed request to cancel one broker order and checks that it is coherent. Validate
 * throws InvalidDataException unless the identity, timestamps, connection, protection data and the
 * target's last status all agree. It uses OwnsTarget to confirm that the order belongs to the
 * plan's parent intent. States other than Prepared and Discarded also need a transmission claim
 * time and a paper-session confirmation.
 */
namespace DorneRa.Domain;

public sealed record OrderCancellationIntent
{
    public string Id { get; init; } = "";
    public OrderCancellationPlan Plan { get; init; } = default!;
    public OrderCancellationState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TransmissionClaimedAtUtc { get; init; }
    public PaperSessionConsent? PaperConfirmation { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Prepared, SentAwaitingBroker and TransmissionClaimed count as pending; Discarded and any
    /// other state do not.
    /// </summary>
    public bool IsPending => State is OrderCancellationState.Prepared
        or OrderCancellationState.SentAwaitingBroker
        or OrderCancellationState.TransmissionClaimed;
}

public static class OrderCancellationContract
{
    /// <summary>
    /// Without a replacement stop, the target's order reference must equal the parent intent id;
    /// otherwise the target must be the replacement stop's own order.
    /// </summary>
    public static bool OwnsTarget(OrderCancellationPlan plan)
    {
        var replacement = plan.ReplacementStop;
        if (replacement is null)
            return plan.ParentIntentId == plan.Target.Order.OrderReference;
        // The replacement passes the protection contract's validation before any of its fields are
        // read.
        OrderProtectionContract.Validate(replacement);
        var exposure = replacement.Plan.Exposure;
        var target = plan.Target.Order;
        // The target must match the replacement on connection, client id, account and contract id,
        // have no parent order, and take the opposite side: a Buy draft needs a SELL target.
        return OrderProtectionContract.CanCancel(replacement)
            && exposure.Parent.Id == plan.ParentIntentId
            && exposure.Connection.Key == plan.Connection.Key
            && target.OrderReference == replacement.Id
            && (target.OrderId == exposure.Reservation.FirstOrderId
                || target.OrderId == replacement.Plan.OcaTarget?.Reservation.FirstOrderId)
            && target.ClientId == exposure.Connection.ClientId
            && target.ParentId == 0
            && target.Account == exposure.Parent.Plan.Draft.Account
            && target.Instrument.ConId == exposure.Parent.Plan.Draft.Instrument.ConId
            && target.Side == (exposure.Parent.Plan.Draft.Direction == OrderDirection.Buy
                ? "SELL"
                : "BUY");
    }

    /// <summary>
    /// Only these four exact, case-sensitive strings match; any other status, including empty text,
    /// is not cancellable.
    /// </summary>
    public static bool CancellableStatus(string status) =>
        status is "ApiPending" or "PendingSubmit" or "PreSubmitted" or "Submitted";

    public static void Validate(OrderCancellationIntent intent)
    {
        // Enum.IsDefined blocks numeric casts.
        var evidence = intent.Plan?.Target?.Order;
        // Null-conditional reads send a missing plan or target into the single check below instead
        // of throwing NullReferenceException.
        var current = intent.Plan?.Target?.LastStatus;
        // Quantities must reconcile: for an order of 10 with 4 filled, Remaining must be exactly
        // 6. The status must also carry the order's permanent, order, client and parent ids.
        if (string.IsNullOrWhiteSpace(intent.Id)
            || !Enum.IsDefined(intent.State)
            || intent.CreatedAtUtc == default
            || intent.UpdatedAtUtc == default
            || intent.Plan?.Connection is null
            || evidence?.Instrument is null
            || current is null
            || intent.Plan.Protection?.Reasons is null
            || intent.Plan.Protection.Reasons.Any(static item => item is null)
            || !Enum.IsDefined(intent.Plan.Protection.State)
            || intent.Plan.Protection.IntentId != intent.Plan.ParentIntentId
            || string.IsNullOrWhiteSpace(intent.Plan.ParentIntentId)
            || !OwnsTarget(intent.Plan)
            || string.IsNullOrWhiteSpace(intent.Plan.TradingGeneration)
            || !intent.Plan.LinkedOrderRiskAcknowledged
            || !intent.Plan.Target.ObservedInCurrentSnapshot
            || intent.Plan.ReviewedAtUtc == default
            || intent.Plan.Connection.ConnectedAtUtc == default
            || string.IsNullOrWhiteSpace(intent.Plan.Connection.Host)
            || intent.Plan.Connection.Port is < 1 or > 65535
            || evidence.PermanentId <= 0
            || evidence.OrderId < 0
            || evidence.ClientId < 0
            || evidence.ClientId != intent.Plan.Connection.ClientId
            || string.IsNullOrWhiteSpace(evidence.Account)
            || evidence.Instrument.ConId <= 0
            || evidence.Completed
            || evidence.Quantity is not > 0m
            || !CancellableStatus(current.Status)
            || current.PermanentId != evidence.PermanentId
            || current.OrderId != evidence.OrderId
            || current.ClientId != evidence.ClientId
            || current.ParentId != evidence.ParentId
            || current.Filled is not >= 0m
            || current.Filled > evidence.Quantity
            || current.Remaining is not decimal remaining
            || remaining <= 0m
            || current.Remaining != evidence.Quantity - current.Filled)
            throw new InvalidDataException("Invalid reviewed cancellation identity, quantities or evidence.");
        // Prepared and Discarded skip this check. Every other state needs a non-default claim time
        // and a confirmation whose connection equals the plan's and whose account equals the
        // order's.
        if (intent.State is not OrderCancellationState.Prepared
            and not OrderCancellationState.Discarded
            && !(intent.TransmissionClaimedAtUtc is DateTimeOffset claimed
                && claimed != default
                && intent.PaperConfirmation is { } confirmation
                && confirmation.Connection == intent.Plan.Connection
                && confirmation.Account == evidence.Account
                && confirmation.ConfirmedAtUtc != default))
            throw new InvalidDataException("Missing cancellation claim or paper-session evidence.");
    }
}
