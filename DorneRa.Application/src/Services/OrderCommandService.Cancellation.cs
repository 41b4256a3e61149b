/*
 * Cancels one exact working broker order that belongs to a transmitted bracket or to one of its
 * replacement protections. The cycle is prepare, then send once, then reconcile, with discard
 * available for a cancellation that was never claimed. Each public method takes the command gate
 * through EnterCommandAsync and releases it in its finally block, so only one command runs at a
 * time. Preparing reviews a context that has the stored records merged in and stores a Prepared
 * plan. Sending re-reviews that plan, stores a claim, and only then calls the transport.
 * Reconciling reads the order's terminal status from a ledger that started after the claim.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Cancelling one exact working order of a bracket or of its replacement protection: prepare
/// from a fresh review, send once under consent, reconcile from a fresh terminal observation.
/// </summary>
public sealed partial class OrderCommandService
{
    /// <summary>Prepares the cancellation of one bracket leg (0 entry, 1 target, 2 stop).</summary>
    public async Task<OrderCancellationIntent> PrepareCancellationAsync(string parentIntentId, int legOffset,
        bool linkedOrderRiskAcknowledged, CancellationToken cancellationToken = default)
    {
        // Awaited outside the try, so an entry that is refused or cancelled never releases a gate
        // it did not take.
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderIntent parent = await Get(parentIntentId, cancellationToken);
            // The snapshot holds the stored cancellations and amendments as well as the observed
            // ones, so CreateCancellation also sees commands that were never journaled.
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            // A failed review throws before anything is stored or journaled.
            return await CreateCancellation(ReviewCancellation(parent, legOffset, linkedOrderRiskAcknowledged, snapshot),
                snapshot, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Prepares the cancellation of a replacement protection's stop, or of its OCA target leg.
    /// </summary>
    public async Task<OrderCancellationIntent> PrepareProtectionCancellationAsync(string protectionId,
        bool linkedOrderRiskAcknowledged, CancellationToken cancellationToken = default, bool targetLeg = false)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderProtectionIntent replacement = await Protection(protectionId, cancellationToken);
            // The parent is the bracket that the protection's exposure names, so the later review
            // compares the protection against its own bracket.
            OrderIntent parent = await Get(replacement.Plan.Exposure.Parent.Id, cancellationToken);
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            return await CreateCancellation(ReviewProtectionCancellation(parent, replacement, linkedOrderRiskAcknowledged,
                snapshot, targetLeg), snapshot, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Sends a prepared cancellation under the interactive paper consent.</summary>
    public async Task<OrderCancellationIntent> SendCancellationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderCancellationIntent intent = await Cancellation(id, cancellationToken);
            // The consent is passed both as a value and as a getter. The getter is read again just
            // before transport, so a consent that expires or is disarmed in between stops the
            // send.
            return await SendCancellationCore(intent, Consent, () => Consent, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends a cancellation that a scheduled close prepared for its target, under the strategy
    /// mandate consent for that account and connection.
    /// </summary>
    public async Task<OrderCancellationIntent> SendScheduledCancellationAsync(string id, ScheduledCloseTarget target,
        CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderCancellationIntent intent = await Cancellation(id, cancellationToken);
            // Read once here and re-read through the getter later, like the interactive consent.
            PaperSessionConsent? consent = StrategyConsent;
            // Every field of the scheduled target must match the prepared plan, and the consent
            // must carry the StrategyMandate scope. An interactive consent alone is refused.
            if (!target.CancellationAndMarketRiskAcknowledged || intent.Plan.ParentIntentId != target.ParentIntentId
                || intent.Plan.Target.Order.Account != target.Account || intent.Plan.Connection.Key != target.Connection
                || consent is not { Scope: PaperSessionConsentScope.StrategyMandate })
                throw new InvalidOperationException("The scheduled close needs an armed strategy mandate for its exact bracket, account and connection. No command was sent.");
            return await SendCancellationCore(intent, consent, () => StrategyConsent, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Resolves a transmitted cancellation from a snapshot started after its claim: the exact order
    /// must be terminal. A working, pending or absent order is not confirmation.
    /// </summary>
    public async Task<OrderCancellationIntent> ReconcileCancellationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderCancellationIntent intent = await Cancellation(id, cancellationToken);
            // Prepared, Discarded, StoppedBeforeSend and the already resolved states are refused,
            // because no transport call can be pending for them.
            if (intent.State is not (OrderCancellationState.TransmissionClaimed or OrderCancellationState.SentAwaitingBroker
                or OrderCancellationState.Uncertain))
                throw new InvalidOperationException("Select a transmitted or uncertain cancellation.");
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            RequireCancellationLedger(intent.Plan, snapshot);
            // The ledger must start strictly after the claim. A ledger that started at or before
            // the claim moment could predate the broker's reaction to the cancel and show a stale
            // working status.
            if (!intent.TransmissionClaimedAtUtc.HasValue || snapshot.Ledger.StartedAtUtc <= intent.TransmissionClaimedAtUtc)
                throw new InvalidOperationException("Refresh and complete the broker snapshot after this cancellation attempt.");
            BrokerOrder expected = intent.Plan.Target.Order;
            // Matches by permanent id only, and only among orders observed in the current
            // snapshot.
            ObservedOrder[] matches = [.. snapshot.Ledger.Orders.Where(item => item.ObservedInCurrentSnapshot
                && item.Order.PermanentId == expected.PermanentId)];
            // Zero matches, several matches, or one match whose full identity differs all stop
            // here, with no state change, rather than guessing.
            if (matches.Length != 1 || !SameOrderIdentity(matches[0].Order, expected))
                throw new InvalidOperationException("The exact order is absent or rebound. No resend is allowed.");
            string status = OrderLiquidationContract.Status(matches[0]);
            // Only a terminal status resolves the cancellation. Cancelled or ApiCancelled gives
            // ConfirmedCancelled, and Filled gives FilledBeforeCancellation. Any other status
            // throws and leaves the state untouched.
            OrderCancellationState state = status switch
            {
                "Cancelled" or "ApiCancelled" => OrderCancellationState.ConfirmedCancelled,
                "Filled" => OrderCancellationState.FilledBeforeCancellation,
                _ => throw new InvalidOperationException("IB has not reported the exact order terminal. Working, PendingCancel or absence is not confirmation.")
            };
            OrderCancellationIntent reconciled = intent with
            {
                State = state, UpdatedAtUtc = _time.GetUtcNow(),
                Message = state == OrderCancellationState.ConfirmedCancelled
                    ? $"The exact order is cancelled at IB; {matches[0].ExecutionQuantity} were executed before. Review the remaining exposure and protection."
                    : "The exact order filled before the cancellation. Review the resulting exposure and protection."
            };
            // The state read at the start is passed as the expected prior state.
            await cancellations.TransitionAsync(reconciled, intent.State, cancellationToken);
            // The store already holds the outcome, so a journal failure is swallowed rather than
            // reported as a failed reconciliation.
            await JournalOutcome(() => JournalCancellation(reconciled, CancellationToken.None));
            return reconciled;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Discards a cancellation that was never claimed.</summary>
    public async Task<OrderCancellationIntent> DiscardCancellationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderCancellationIntent intent = await Cancellation(id, cancellationToken);
            // Only a Prepared intent has never been claimed. Any later state may have reached the
            // broker and must be reconciled instead.
            if (intent.State != OrderCancellationState.Prepared)
                throw new InvalidOperationException("Only a never-claimed cancellation can be discarded.");
            OrderCancellationIntent discarded = intent with
            {
                State = OrderCancellationState.Discarded, UpdatedAtUtc = _time.GetUtcNow(),
                Message = "Unsent cancellation discarded. No cancellation was sent by this request."
            };
            await cancellations.TransitionAsync(discarded, OrderCancellationState.Prepared, cancellationToken);
            await JournalOutcome(() => JournalCancellation(discarded, CancellationToken.None));
            return discarded;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stores a reviewed plan as a new Prepared intent after checking the ledger and refusing to
    /// overlap another pending command on the same order.
    /// </summary>
    private async Task<OrderCancellationIntent> CreateCancellation(OrderCancellationPlan plan, OrderRiskContext snapshot,
        CancellationToken token)
    {
        RequireCancellationLedger(plan, snapshot);
        // A second command on the same order would race the first one at the broker.
        if (snapshot.Ledger.Cancellations.Any(item => item.IsPending && SameOrderIdentity(item.Plan.Target.Order, plan.Target.Order))
            || snapshot.Ledger.Amendments.Any(item => item.IsPending && SameOrderIdentity(item.Plan.Target.Order, plan.Target.Order)))
            throw new InvalidOperationException("Another command on this order is prepared or unresolved. Resolve it first. No command was sent.");
        DateTimeOffset now = _time.GetUtcNow();
        var intent = new OrderCancellationIntent
        {
            Id = NewId("IBC-"), Plan = plan, State = OrderCancellationState.Prepared, CreatedAtUtc = now, UpdatedAtUtc = now,
            Message = "Cancellation prepared. No cancellation was sent."
        };
        // Validated before storing, so an invalid intent is never persisted.
        OrderCancellationContract.Validate(intent);
        await cancellations.CreateAsync(intent, token);
        // Journaled after the store with the caller's token. If this fails, the Prepared intent
        // stays stored and can still be discarded.
        await JournalCancellation(intent, token);
        return intent;
    }

    /// <summary>
    /// The claim is stored before transport, and every failure after the claim is stored as
    /// StoppedBeforeSend or Uncertain. The second argument is the consent checked up front, and the
    /// third re-reads it right before the call.
    /// </summary>
    private async Task<OrderCancellationIntent> SendCancellationCore(OrderCancellationIntent intent,
        PaperSessionConsent? consent, Func<PaperSessionConsent?> currentConsent, CancellationToken token)
    {
        // A non-Prepared intent may already have been sent, so sending it again is refused.
        if (intent.State != OrderCancellationState.Prepared)
            throw new InvalidOperationException("This cancellation was already claimed or resolved. Reconcile it; never resend it.");
        // The consent must name the order's account and the plan's connection.
        RequireCancellationConsent(intent.Plan, consent);
        // The first recheck happens before the claim, so a changed order or connection leaves the
        // intent Prepared and nothing is recorded.
        await CheckCancellationUnchanged(intent.Plan, token);
        DateTimeOffset claimedAt = _time.GetUtcNow();
        OrderCancellationIntent claimed = intent with
        {
            State = OrderCancellationState.TransmissionClaimed, TransmissionClaimedAtUtc = claimedAt, UpdatedAtUtc = claimedAt,
            PaperConfirmation = consent, Message = "Cancellation claimed durably. An interruption now requires broker reconciliation."
        };
        // From this point an interruption leaves a durable TransmissionClaimed record that only
        // reconciliation can resolve.
        await cancellations.TransitionAsync(claimed, OrderCancellationState.Prepared, token);
        // Distinguishes a failure before the transport call (StoppedBeforeSend) from one during or
        // after it (Uncertain).
        bool invoked = false;
        try
        {
            // A journal failure here lands in the catch with invoked false, so the intent becomes
            // StoppedBeforeSend.
            await JournalCancellation(claimed, token);
            token.ThrowIfCancellationRequested();
            // Rechecked after the claim, because the broker state may have moved while the claim
            // was being stored and journaled.
            await CheckCancellationUnchanged(intent.Plan, token);
            // If the consent expired or Disarm cleared it after the first check, the getter no
            // longer returns the same consent and the send stops.
            if (currentConsent() != consent)
                throw new InvalidOperationException("Paper confirmation expired or was disabled before cancellation.");
            // Set before the call, so any exception from CancelOrderAsync counts as Uncertain,
            // even one raised before the broker was reached.
            invoked = true;
            await orders.CancelOrderAsync(intent.Id, intent.Plan, token);
            OrderCancellationIntent sent = claimed with
            {
                State = OrderCancellationState.SentAwaitingBroker, UpdatedAtUtc = _time.GetUtcNow(),
                Message = "Native cancellation returned. Refresh the broker snapshot to observe the terminal order."
            };
            // CancellationToken.None keeps a caller's cancellation from skipping the record once
            // the transport call has returned.
            await cancellations.TransitionAsync(sent, OrderCancellationState.TransmissionClaimed, CancellationToken.None);
            await JournalOutcome(() => JournalCancellation(sent, CancellationToken.None));
            return sent;
        }
        catch (Exception exception)
        {
            // Any failure withdraws both consents, so every later send needs a fresh confirmation.
            Disarm();
            OrderCancellationIntent failed = claimed with
            {
                State = invoked ? OrderCancellationState.Uncertain : OrderCancellationState.StoppedBeforeSend,
                UpdatedAtUtc = _time.GetUtcNow(), Message = FailureMessage(invoked, "Cancellation", exception)
            };
            // Recording the failure is best effort, and its errors are swallowed so that the
            // original exception reaches the caller.
            try
            {
                await cancellations.TransitionAsync(failed, OrderCancellationState.TransmissionClaimed, CancellationToken.None);
                await JournalCancellation(failed, CancellationToken.None);
            }
            catch { }
            throw new InvalidOperationException(failed.Message, exception);
        }
    }

    /// <summary>A fresh review must still find the same working order on the same connection.</summary>
    private async Task CheckCancellationUnchanged(OrderCancellationPlan plan, CancellationToken token)
    {
        OrderIntent parent = await Get(plan.ParentIntentId, token);
        OrderRiskContext snapshot = await WithStoredIntents(token);
        // Runs the same review again on a fresh snapshot. For a replacement protection, IsTarget
        // decides whether the target or the stop leg is reviewed. For a bracket, the leg offset is
        // derived from the order id: a first reserved id of 500 and a target order id of 502 give
        // offset 2, the stop.
        OrderCancellationPlan fresh = plan.ReplacementStop is { } replacement
            ? ReviewProtectionCancellation(parent, replacement, plan.LinkedOrderRiskAcknowledged, snapshot,
                OrderProtectionContract.IsTarget(replacement.Plan, plan.Target.Order))
            : ReviewCancellation(parent, plan.Target.Order.OrderId - parent.Plan.Reservation.FirstOrderId,
                plan.LinkedOrderRiskAcknowledged, snapshot);
        RequireCancellationLedger(fresh, snapshot);
        // Passing the review is not enough. The connection and the full order identity must also
        // equal the prepared ones.
        if (fresh.Connection != plan.Connection || !SameOrderIdentity(fresh.Target.Order, plan.Target.Order))
            throw new InvalidOperationException("The order or connection changed since this cancellation was prepared. Discard it and review again. No command was sent.");
    }

    /// <summary>
    /// Reviews one working leg of a transmitted bracket: the exact order by reference, client and
    /// reserved id, with the bracket's live protection and the account position.
    /// </summary>
    private static OrderCancellationPlan ReviewCancellation(OrderIntent parent, int legOffset, bool acknowledged,
        OrderRiskContext snapshot)
    {
        // Offsets map to the reserved ids: 0 is the entry, 1 the target, 2 the stop.
        if (legOffset is < 0 or > 2)
            throw new InvalidOperationException("Select the entry, target or stop leg of the bracket.");
        // These states never reached transport, so the bracket has no broker order to cancel.
        if (parent.State is OrderIntentState.Prepared or OrderIntentState.Discarded or OrderIntentState.StoppedBeforeSend)
            throw new InvalidOperationException("This bracket was never transmitted; there is no order to change.");
        PreparedBracket plan = parent.Plan;
        // For example, a reservation starting at 500 with offset 1 selects order id 500 + 1 = 501.
        int orderId = plan.Reservation.FirstOrderId + legOffset;
        // The order must carry the bracket id as its reference, on the bracket's account and
        // client, with the computed id.
        ObservedOrder[] matches = [.. snapshot.Ledger.Orders.Where(item => item.Order.OrderReference == parent.Id
            && item.Order.Account == plan.Draft.Account && item.Order.ClientId == plan.Connection.ClientId
            && item.Order.OrderId == orderId)];
        return CancellationPlan(parent, CurrentConnection(snapshot, plan.Connection.Key), snapshot, matches, acknowledged, null);
    }

    /// <summary>Reviews the stop, or the OCA target leg, of a replacement protection.</summary>
    private static OrderCancellationPlan ReviewProtectionCancellation(OrderIntent parent, OrderProtectionIntent replacement,
        bool acknowledged, OrderRiskContext snapshot, bool targetLeg)
    {
        OrderLiquidationPlan exposure = replacement.Plan.Exposure;
        if (exposure.Parent.Id != parent.Id)
            throw new InvalidOperationException("The protection belongs to another bracket.");
        // The OCA target leg uses its own reservation. The stop uses the exposure's first reserved
        // id. Asking for a target leg that does not exist throws.
        int orderId = targetLeg
            ? replacement.Plan.OcaTarget?.Reservation.FirstOrderId ?? throw new InvalidOperationException("This protection has no OCA target leg.")
            : exposure.Reservation.FirstOrderId;
        // One leg of an OCA pair is only changed while the whole pair is observed consistent.
        if (replacement.Plan.OcaTarget is not null) ProtectionEvidence.OcaOrders(replacement, snapshot.Ledger, true);
        // Protection orders carry the protection's id as their reference, not the bracket's.
        ObservedOrder[] matches = [.. snapshot.Ledger.Orders.Where(item => item.Order.OrderReference == replacement.Id
            && item.Order.Account == parent.Plan.Draft.Account && item.Order.ClientId == exposure.Connection.ClientId
            && item.Order.OrderId == orderId)];
        return CancellationPlan(parent, CurrentConnection(snapshot, exposure.Connection.Key), snapshot, matches, acknowledged, replacement);
    }

    private static OrderCancellationPlan CancellationPlan(OrderIntent parent, BrokerConnectionIdentity connection,
        OrderRiskContext snapshot, ObservedOrder[] matches, bool acknowledged, OrderProtectionIntent? replacement)
    {
        // The acknowledgement is checked first, so every refusal that follows already assumes the
        // linked-order risk was accepted.
        if (!acknowledged)
            throw new InvalidOperationException("Acknowledge the linked-order risk: changing one order changes what protects the position. No command was sent.");
        // Exactly one match is required, and it must be observed in the current snapshot.
        if (matches.Length != 1 || !matches[0].ObservedInCurrentSnapshot)
            throw new InvalidOperationException("The exact order is absent, ambiguous or not in the current snapshot. No command was sent.");
        ObservedOrder target = matches[0];
        // The order needs a last status, must not be completed, and that status must be one the
        // contract treats as cancellable.
        if (target.Order.Completed || target.LastStatus is not { } status || !OrderCancellationContract.CancellableStatus(status.Status))
            throw new InvalidOperationException("The exact order is not working at IB. No command was sent.");
        // The sum of every portfolio position on the order's contract id. For example, positions
        // of +3 and -1 give 2.
        decimal position = snapshot.Portfolio.Positions.Where(item => item.Instrument.ConId == target.Order.Instrument.ConId)
            .Sum(item => item.Quantity);
        // The plan records the ledger generation, the bracket's live protection evaluation and the
        // snapshot time, next to the target order and the position.
        var plan = new OrderCancellationPlan(parent.Id, connection, snapshot.Ledger.Generation, target, position,
            BracketProtectionEvaluator.EvaluateLive(parent, snapshot), acknowledged, snapshot.NowUtc) { ReplacementStop = replacement };
        // Ownership is checked on the finished plan, after the optional replacement protection has
        // been attached.
        if (!OrderCancellationContract.OwnsTarget(plan))
            throw new InvalidOperationException("The order is not owned by this bracket or its replacement protection. No command was sent.");
        return plan;
    }

    /// <summary>
    /// The ledger must be complete for the order's account on the connection the command names,
    /// and must have started within the current connection.
    /// </summary>
    private static void RequireCancellationLedger(OrderCancellationPlan plan, OrderRiskContext snapshot)
    {
        BrokerSessionSnapshot session = snapshot.Session;
        // The session must be connected and keyed to the plan's connection, and the ledger must be
        // complete for that account and connection. The ledger must also not start before the
        // connection did: a ledger started at 09:59 under a connection made at 10:00 is refused.
        if (session.State != BrokerConnectionState.Connected || session.ConnectedAtUtc is null
            || SessionKey(session) != plan.Connection.Key
            || !CompleteLedger(snapshot.Ledger, plan.Target.Order.Account, plan.Connection.Key)
            || snapshot.Ledger.StartedAtUtc < session.ConnectedAtUtc)
            throw new InvalidOperationException("Refresh the complete order and execution snapshot of this account on the same connection.");
    }

    private static void RequireCancellationConsent(OrderCancellationPlan plan, PaperSessionConsent? consent)
    {
        // Both the account and the connection identity must match, so a consent armed for another
        // session is refused.
        if (consent is null || consent.Account != plan.Target.Order.Account || consent.Connection != plan.Connection)
            throw new InvalidOperationException("Confirm the paper session for this account and connection first. No command was sent.");
    }

    /// <summary>
    /// Two observations are the same order only with the same positive permanent id, client,
    /// order and parent ids, account, contract, side, type and reference.
    /// </summary>
    private static bool SameOrderIdentity(BrokerOrder order, BrokerOrder expected)
        => order.PermanentId > 0 && order.PermanentId == expected.PermanentId && order.ClientId == expected.ClientId
            && order.OrderId == expected.OrderId && order.ParentId == expected.ParentId && order.Account == expected.Account
            && order.Instrument.ConId == expected.Instrument.ConId && order.Side == expected.Side
            && order.OrderType == expected.OrderType && order.OrderReference == expected.OrderReference;

    /// <summary>
    /// A missing cancellation throws instead of returning null.
    /// </summary>
    private async Task<OrderCancellationIntent> Cancellation(string id, CancellationToken token)
        => await cancellations.GetAsync(id, token) ?? throw new InvalidOperationException("Cancellation not found.");

    /// <summary>
    /// Throws when no protection store is configured, and when the id is not found.
    /// </summary>
    private async Task<OrderProtectionIntent> Protection(string id, CancellationToken token)
        => await (protections ?? throw new InvalidOperationException("Protection storage is not configured.")).GetAsync(id, token)
            ?? throw new InvalidOperationException("Protection not found.");

    /// <summary>
    /// Journals under the order's account and the plan's connection key, attaching the whole
    /// intent.
    /// </summary>
    private Task JournalCancellation(OrderCancellationIntent intent, CancellationToken token)
        => Journal(TradingEventKind.OrderCancellationChanged, intent.Plan.Target.Order.Account, intent.Plan.Connection.Key,
            intent.Id, intent.Message, token, cancellation: intent);
}
