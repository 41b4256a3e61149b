/*
 * Four commands move one bracket intent through its states. Prepare checks entry risk, reserves
 * three order ids and stores a Prepared intent. Send checks consent, reservation and risk again,
 * claims the intent by moving it from Prepared to TransmissionClaimed, journals the claim, and
 * only then calls the transport. Reconcile accepts only a claimed, sent or uncertain intent, and
 * only against a complete ledger started after the claim. Discard retires a Prepared intent and
 * frees its ids. Each transition names the state it expects to replace.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Entering a bracket: prepare (pre-trade risk, reserved ids, durable intent), send once under
/// paper consent, reconcile against a fresh broker snapshot, or discard before sending.
/// </summary>
public sealed partial class OrderCommandService
{
    /// <summary>
    /// Checks the draft against the policy and the current account, reserves the three order ids
    /// and records the prepared intent. Nothing is sent.
    /// </summary>
    public async Task<OrderIntent> PrepareBracketAsync(BracketDraft draft, TradingRiskPolicy policy,
        CancellationToken cancellationToken = default)
    {
        // Every public command enters through EnterCommandAsync and releases _gate in its finally
        // block, whatever path it leaves by.
        await EnterCommandAsync(cancellationToken);
        try
        {
            // The risk check and the connection recorded in the plan come from this one context,
            // so the reservation is later compared against the connection the risk was checked on.
            OrderRiskContext context = await WithStoredIntents(cancellationToken);
            await RequireEntryRisk(draft, policy, context, cancellationToken);
            // Ids are reserved only after the risk check passes; a refusal throws before anything
            // is reserved.
            OrderIdReservation reservation = await orders.ReserveBracketIdsAsync(cancellationToken);
            string id = NewId("IBO-");
            var plan = new PreparedBracket { Draft = draft, Connection = BrokerConnectionIdentity.From(context.Session), Reservation = reservation, Reference = id };
            DateTimeOffset now = _time.GetUtcNow();
            var intent = new OrderIntent
            {
                Id = id, Plan = plan, State = OrderIntentState.Prepared, CreatedAtUtc = now, UpdatedAtUtc = now,
                Policy = policy, Message = "Bracket prepared after the pre-trade risk check. No order was sent."
            };
            try
            {
                // The three legs need three consecutive ids of the connection the risk was checked on.
                if (reservation.Count != 3 || reservation.ClientId != plan.Connection.ClientId || !orders.IsReservationCurrent(plan))
                    throw new InvalidOperationException("The reserved order ids do not belong to the checked connection. No order was sent.");
                await intents.CreateAsync(intent, cancellationToken);
            }
            catch
            {
                // If the reservation check or the store throws, the reserved ids are released
                // before rethrowing, so a failed prepare does not keep ids.
                orders.ReleaseReservation(reservation);
                throw;
            }
            // The journal entry follows the stored intent. If it throws, the Prepared intent is
            // already stored and can still be sent or discarded.
            await JournalIntent(intent, cancellationToken);
            return intent;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends a prepared bracket once. Consent and risk are checked again, the claim is stored and
    /// journaled before the transport call, and any failure after the claim disarms.
    /// </summary>
    public async Task<OrderIntent> SendBracketAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderIntent intent = await Get(id, cancellationToken);
            // Any later state means a claim or a resolution already happened, and sending again
            // could place a second bracket.
            if (intent.State != OrderIntentState.Prepared)
                throw new InvalidOperationException("This bracket was already claimed or resolved. Reconcile it; never resend it.");
            // The consent is captured once here and compared again just before transmission, to
            // catch a consent that changed or was cleared in between.
            PaperSessionConsent? consent = Consent;
            RequireEntryConsent(intent.Plan, consent);
            if (!orders.IsReservationCurrent(intent.Plan))
                throw new InvalidOperationException("The reserved order ids belong to an earlier connection. Discard this bracket and prepare it again. No order was sent.");
            // Risk is evaluated again on the account as it is now, not as it was at preparation.
            await RequireEntryRisk(intent.Plan.Draft, intent.Policy, await WithStoredIntents(cancellationToken), cancellationToken);
            DateTimeOffset claimedAt = _time.GetUtcNow();
            OrderIntent claimed = intent with
            {
                State = OrderIntentState.TransmissionClaimed, TransmissionClaimedAtUtc = claimedAt, UpdatedAtUtc = claimedAt,
                PaperConfirmation = consent, Message = "Bracket claimed durably. An interruption now requires broker reconciliation."
            };
            // Compare-and-swap before the transport. If this fails, nothing was invoked.
            await intents.TransitionAsync(claimed, OrderIntentState.Prepared, cancellationToken);
            // This flag decides the failure state: false gives StoppedBeforeSend, because the
            // transport was never called; true gives Uncertain, because orders may have reached
            // the broker.
            bool invoked = false;
            try
            {
                await JournalIntent(claimed, cancellationToken);
                // Consent, reservation and cancellation are checked again after the journal write,
                // because any of them may change while it is awaited.
                cancellationToken.ThrowIfCancellationRequested();
                if (Consent != consent)
                    throw new InvalidOperationException("Paper confirmation expired or was disabled before transmission.");
                if (!orders.IsReservationCurrent(intent.Plan))
                    throw new InvalidOperationException("The reserved order ids no longer belong to the connection.");
                // The flag is set before the call, so even an exception thrown at once by the
                // transport counts as possibly sent.
                invoked = true;
                await orders.SendBracketAsync(intent.Plan, cancellationToken);
                OrderIntent sent = claimed with
                {
                    State = OrderIntentState.SentAwaitingBroker, UpdatedAtUtc = _time.GetUtcNow(),
                    Message = "Bracket call returned. Refresh the broker snapshot to observe the three legs; acceptance and executions remain separate."
                };
                // Once the transport has returned, CancellationToken.None keeps a cancellation
                // from skipping the recorded transition.
                await intents.TransitionAsync(sent, OrderIntentState.TransmissionClaimed, CancellationToken.None);
                await JournalOutcome(() => JournalIntent(sent, CancellationToken.None));
                return sent;
            }
            catch (Exception exception)
            {
                // Any failure after the claim lands here, including a failed journal write or a
                // failed consent check.
                Disarm();
                OrderIntent failed = claimed with
                {
                    State = invoked ? OrderIntentState.Uncertain : OrderIntentState.StoppedBeforeSend,
                    UpdatedAtUtc = _time.GetUtcNow(), Message = FailureMessage(invoked, "Bracket", exception)
                };
                // Best effort: a claim left TransmissionClaimed is still reconcilable.
                try
                {
                    // If this transition fails too, the intent stays TransmissionClaimed, which
                    // reconcile still accepts.
                    await intents.TransitionAsync(failed, OrderIntentState.TransmissionClaimed, CancellationToken.None);
                    await JournalIntent(failed, CancellationToken.None);
                }
                catch { }
                // The new message states whether the transport was invoked, and the cause is kept
                // as the inner exception.
                throw new InvalidOperationException(failed.Message, exception);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Marks a transmitted bracket reconciled once a snapshot started after its claim shows its
    /// three exact legs. Absent or rebound legs stop it; it is never resent.
    /// </summary>
    public async Task<OrderIntent> ReconcileBracketAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderIntent intent = await Get(id, cancellationToken);
            // A Prepared intent is refused here; it was never claimed, so it has nothing at the
            // broker to reconcile.
            if (intent.State is not (OrderIntentState.TransmissionClaimed or OrderIntentState.SentAwaitingBroker or OrderIntentState.Uncertain))
                throw new InvalidOperationException("Select a transmitted or uncertain bracket.");
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            TradingLedgerSnapshot ledger = snapshot.Ledger;
            PreparedBracket plan = intent.Plan;
            // The snapshot must start strictly after the claim. A snapshot started before it could
            // have been taken before the legs existed, and would wrongly report them absent.
            if (!CompleteLedger(ledger, plan.Draft.Account, plan.Connection.Key)
                || !intent.TransmissionClaimedAtUtc.HasValue || ledger.StartedAtUtc <= intent.TransmissionClaimedAtUtc)
                throw new InvalidOperationException("Refresh and complete the broker snapshot after this bracket was sent.");
            // Example: a buy with first id 101 expects entry 101 with parent 0 on BUY, and target
            // 102 and stop 103 with parent 101 on SELL.
            int first = plan.Reservation.FirstOrderId;
            string entrySide = plan.Draft.Direction == OrderDirection.Buy ? "BUY" : "SELL";
            // Only orders seen in the current snapshot count, and sorting by id lines them up with
            // their offsets from the first reserved id.
            ObservedOrder[] legs = [.. ledger.Orders.Where(item => item.ObservedInCurrentSnapshot
                && item.Order.Account == plan.Draft.Account && item.Order.OrderReference == intent.Id).OrderBy(item => item.Order.OrderId)];
            // Entry first + 0 with parent 0, target and stop first + 1 and + 2 as its children on
            // the opposite side, all on this client and contract with a permanent id.
            if (legs.Length != 3 || legs.Select(item => item.Order.OrderId).Where((orderId, index) => orderId != first + index).Any()
                || legs.Any(item => item.Order.ClientId != plan.Connection.ClientId || item.Order.PermanentId <= 0
                    || item.Order.Instrument.ConId != plan.Draft.Instrument.ConId || item.LastStatus is null
                    || item.Order.ParentId != (item == legs[0] ? 0 : first)
                    || (item.Order.Side == entrySide) != (item == legs[0])))
                throw new InvalidOperationException("The three exact bracket legs are not all observed in the fresh snapshot. No resend is allowed.");
            OrderIntent reconciled = intent with
            {
                State = OrderIntentState.Reconciled, Reconciliation = OrderReconciliationMethod.OperatorStructureV1,
                UpdatedAtUtc = _time.GetUtcNow(),
                Message = "The three bracket legs are observed at IB in a fresh snapshot. This does not establish execution or continued protection."
            };
            // The expected state is the one read above, so a change made since then makes the
            // transition fail instead of overwriting it.
            await intents.TransitionAsync(reconciled, intent.State, cancellationToken);
            await JournalOutcome(() => JournalIntent(reconciled, CancellationToken.None));
            return reconciled;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Discards a bracket that was never claimed and releases its reserved ids.</summary>
    public async Task<OrderIntent> DiscardBracketAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderIntent intent = await Get(id, cancellationToken);
            if (intent.State != OrderIntentState.Prepared)
                throw new InvalidOperationException("Only a never-claimed bracket can be discarded.");
            OrderIntent discarded = intent with
            {
                State = OrderIntentState.Discarded, UpdatedAtUtc = _time.GetUtcNow(),
                Message = "Unsent bracket discarded. No order was sent by this request."
            };
            await intents.TransitionAsync(discarded, OrderIntentState.Prepared, cancellationToken);
            // The ids are released only after the transition succeeds, so an intent still Prepared
            // never loses its reservation.
            orders.ReleaseReservation(intent.Plan.Reservation);
            await JournalOutcome(() => JournalIntent(discarded, CancellationToken.None));
            return discarded;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Refuses a draft the pre-trade risk check does not allow, after journaling the refusal. A
    /// policy with an account stop-risk budget needs the journal.
    /// </summary>
    private async Task RequireEntryRisk(BracketDraft draft, TradingRiskPolicy policy, OrderRiskContext context,
        CancellationToken token)
    {
        // This check comes before the evaluation, so a budgeted policy is refused without a
        // journal even when its risk would pass.
        if (policy.MaxAccountStopRisk.HasValue && tradingLedger is null)
            throw new InvalidOperationException("An entry with an account stop-risk budget requires a durable risk journal. No order was sent.");
        OrderRiskReport report = OrderRiskValidator.Evaluate(draft, policy, context);
        // An allowed draft returns at once; every path below ends in an exception.
        if (report.Allowed) return;
        string reasons = string.Join("\n", report.Reasons);
        // Without a ledger the refusal is thrown but not recorded.
        if (tradingLedger is not null)
        {
            string id = NewId("IBR-");
            // Cancellation propagates unchanged; any other failure to append is reported together
            // with the refusal's reasons.
            try
            {
                await tradingLedger.AppendAsync(new TradingEvent
                {
                    Id = id, Kind = TradingEventKind.OrderRiskRejected, Account = draft.Account,
                    Connection = SessionKey(context.Session), Generation = "risk:" + id, ReceivedAtUtc = context.NowUtc,
                    RiskRejection = new OrderRiskRejection { Draft = draft, Report = report }, Message = reasons
                }, token);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new InvalidOperationException(reasons + "\nThe refusal could not be recorded. No order was sent.", exception);
            }
        }
        throw new InvalidOperationException(reasons + "\nNo order was sent.");
    }

    private static void RequireEntryConsent(PreparedBracket plan, PaperSessionConsent? consent)
    {
        // Consent counts only for the account and the connection that the bracket was prepared on.
        if (consent is null || consent.Account != plan.Draft.Account || consent.Connection != plan.Connection)
            throw new InvalidOperationException("Confirm the paper session for this account and connection first. No order was sent.");
    }

    /// <summary>A ready ledger with all three end markers for this account and connection.</summary>
    private static bool CompleteLedger(TradingLedgerSnapshot ledger, string account, string connection)
        => ledger.State == TradingLedgerState.Ready && ledger is { OpenOrdersComplete: true, CompletedOrdersComplete: true, ExecutionsComplete: true }
            && ledger.Account == account && ledger.Connection == connection && ledger.StartedAtUtc is not null;

    /// <summary>
    /// Each intent change is journaled under the draft's account, the plan's connection key and the
    /// intent id.
    /// </summary>
    private Task JournalIntent(OrderIntent intent, CancellationToken token)
        => Journal(TradingEventKind.OrderIntentChanged, intent.Plan.Draft.Account, intent.Plan.Connection.Key, intent.Id,
            intent.Message, token, intent: intent);
}
