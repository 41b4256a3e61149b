/*
 * Prepares, sends, reconciles and discards a single market exit for the open quantity left by a
 * reconciled bracket, and reviews each step of a scheduled close. Every public liquidation command
 * enters the command gate and releases _gate in its finally, so only one runs at a time. An exit
 * goes from Prepared either to Discarded, or through TransmissionClaimed to SentAwaitingBroker,
 * Uncertain or StoppedBeforeSend, and from a transmitted or uncertain state to Filled or
 * TerminalPartialOrUnfilled. Each transition passes the state it expects to replace. Open quantity
 * is the entry's executions minus the executions of every other owned order, and the signed
 * account position must equal it. ReviewLiquidation builds the plan when the exit is prepared, and
 * CheckLiquidationUnchanged runs it again before sending, so an exit goes out only if the exposure
 * is unchanged.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Liquidating the residual exposure of a reconciled bracket with one market exit, and the
/// review a scheduled close runs before each of its steps.
/// </summary>
public sealed partial class OrderCommandService
{
    /// <summary>
    /// Prepares one market exit for a reconciled bracket whose owned orders are all terminal, for
    /// at most the open quantity its executions explain. Nothing is sent.
    /// </summary>
    public async Task<OrderLiquidationIntent> PrepareLiquidationAsync(string parentIntentId, decimal quantity,
        bool unprotectedRiskAcknowledged, CancellationToken cancellationToken = default)
    {
        // Entered before the try, so a failed or cancelled entry never reaches the finally that
        // releases the gate.
        await EnterCommandAsync(cancellationToken);
        try
        {
            // Checked before any id is reserved, so a missing store leaves no reservation to
            // return.
            if (liquidations is null) throw new InvalidOperationException("Liquidation storage is not configured. No order was sent.");
            OrderIntent parent = await Get(parentIntentId, cancellationToken);
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            // ownId is null because this exit does not exist yet, so any pending protection,
            // liquidation, cancellation or amendment on the account blocks preparation.
            if (PendingAccountCommand(snapshot, parent.Plan.Draft.Account, null))
                throw new InvalidOperationException("Resolve other prepared or unresolved account commands before liquidating. No order was sent.");
            string id = NewId("IBL-");
            // From here the reserved id belongs to this call until the intent is stored; the catch
            // below hands it back on any failure.
            OrderIdReservation reservation = await orders.ReserveLiquidationIdAsync(cancellationToken);
            OrderLiquidationIntent intent;
            try
            {
                // May throw when an owned order is still working or the position does not match;
                // the catch then releases the reservation.
                OrderLiquidationPlan plan = ReviewLiquidation(parent, id, reservation, quantity, unprotectedRiskAcknowledged, snapshot);
                DateTimeOffset now = _time.GetUtcNow();
                intent = new OrderLiquidationIntent
                {
                    Id = id, Plan = plan, State = OrderLiquidationState.Prepared, CreatedAtUtc = now, UpdatedAtUtc = now,
                    Message = "Market exit prepared for the reconciled open quantity. No order was sent."
                };
                // Validation runs before the store write, so an invalid intent is never persisted.
                OrderLiquidationContract.Validate(intent);
                await liquidations.CreateAsync(intent, cancellationToken);
            }
            catch
            {
                // Returns the reserved order id, then rethrows the original exception unchanged.
                orders.ReleaseReservation(reservation);
                throw;
            }
            // Journaled outside the inner try, so a journal failure cannot release the id of an
            // exit that is already stored.
            await JournalLiquidation(intent, cancellationToken);
            return intent;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends a prepared market exit once, under the interactive consent or a strategy mandate for
    /// the same account and connection; a fresh review must still explain the same exposure.
    /// </summary>
    public async Task<OrderLiquidationIntent> SendLiquidationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderLiquidationIntent intent = await Liquidation(id, cancellationToken);
            // Only Prepared can be sent; every later state needs broker reconciliation, because a
            // second send could double the exit.
            if (intent.State != OrderLiquidationState.Prepared)
                throw new InvalidOperationException("This market exit was already claimed or resolved. Reconcile it; never resend it.");
            // ConsentFor is a local function so it can be evaluated again just before the native
            // send. It checks Consent first, then StrategyConsent, and takes the first one for the
            // bracket's account and connection.
            OrderLiquidationPlan plan = intent.Plan;
            // A strategy mandate also authorizes closing the exact paper positions it names.
            PaperSessionConsent? ConsentFor() => new[] { Consent, StrategyConsent }.FirstOrDefault(item =>
                item is not null && item.Account == plan.Parent.Plan.Draft.Account && item.Connection == plan.Connection);
            PaperSessionConsent consent = ConsentFor()
                ?? throw new InvalidOperationException("Confirm the paper session for this account and connection first. No order was sent.");
            // A reservation from an earlier connection cannot be used; the exit must be prepared
            // again.
            if (!orders.IsLiquidationReservationCurrent(plan))
                throw new InvalidOperationException("The reserved order id belongs to an earlier connection. Discard this exit and prepare it again. No order was sent.");
            // First check, made before the claim: if exposure changed, the exit stays Prepared and
            // can be discarded.
            await CheckLiquidationUnchanged(plan, cancellationToken);
            DateTimeOffset claimedAt = _time.GetUtcNow();
            OrderLiquidationIntent claimed = intent with
            {
                State = OrderLiquidationState.TransmissionClaimed, TransmissionClaimedAtUtc = claimedAt, UpdatedAtUtc = claimedAt,
                PaperConfirmation = consent, Message = "Market exit claimed durably. An interruption now requires broker reconciliation."
            };
            // The claim is stored before anything else happens. From this point a failure becomes
            // StoppedBeforeSend or Uncertain and never returns to Prepared.
            await liquidations!.TransitionAsync(claimed, OrderLiquidationState.Prepared, cancellationToken);
            // Decides the failure state: false means nothing reached the broker call, true means
            // the order may exist.
            bool invoked = false;
            try
            {
                await JournalLiquidation(claimed, cancellationToken);
                // Cancellation is honored only up to this point; once the send begins, the request
                // is recorded with CancellationToken.None.
                cancellationToken.ThrowIfCancellationRequested();
                // Second check, made after the claim. CheckLiquidationUnchanged drops this exit's
                // own record, so the claim itself does not count as a change.
                await CheckLiquidationUnchanged(plan, cancellationToken);
                // Compares against the consent captured at claim time, so a consent that was
                // withdrawn or replaced stops the send.
                if (ConsentFor() != consent)
                    throw new InvalidOperationException("Paper confirmation expired or was disabled before the market exit.");
                // Set before the await, so an exception thrown from inside the send is treated as
                // possibly transmitted (Uncertain).
                invoked = true;
                await orders.SendLiquidationAsync(plan, cancellationToken);
                OrderLiquidationIntent sent = claimed with
                {
                    State = OrderLiquidationState.SentAwaitingBroker, UpdatedAtUtc = _time.GetUtcNow(),
                    Message = "Native market exit returned; execution is not confirmed. Refresh orders and portfolio."
                };
                // Uses CancellationToken.None so a send that already returned is always recorded,
                // even if the caller has cancelled.
                await liquidations.TransitionAsync(sent, OrderLiquidationState.TransmissionClaimed, CancellationToken.None);
                await JournalOutcome(() => JournalLiquidation(sent, CancellationToken.None));
                return sent;
            }
            catch (Exception exception)
            {
                Disarm();
                OrderLiquidationIntent failed = claimed with
                {
                    State = invoked ? OrderLiquidationState.Uncertain : OrderLiquidationState.StoppedBeforeSend,
                    UpdatedAtUtc = _time.GetUtcNow(), Message = FailureMessage(invoked, "Market exit", exception)
                };
                // Recording the failure is best effort: an exception here is swallowed so that the
                // original failure is still reported below.
                try
                {
                    await liquidations.TransitionAsync(failed, OrderLiquidationState.TransmissionClaimed, CancellationToken.None);
                    await JournalLiquidation(failed, CancellationToken.None);
                }
                catch { }
                // Carries the recorded failure message and keeps the original exception as the
                // inner exception.
                throw new InvalidOperationException(failed.Message, exception);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Resolves a transmitted market exit from a snapshot started after its claim: the exact order
    /// must be terminal, and its executions give the executed and remaining quantities.
    /// </summary>
    public async Task<OrderLiquidationIntent> ReconcileLiquidationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderLiquidationIntent intent = await Liquidation(id, cancellationToken);
            // Only states reached after the claim can be reconciled; Prepared, Discarded and
            // resolved exits are refused.
            if (intent.State is not (OrderLiquidationState.TransmissionClaimed or OrderLiquidationState.SentAwaitingBroker
                or OrderLiquidationState.Uncertain))
                throw new InvalidOperationException("Select a transmitted or uncertain market exit.");
            OrderLiquidationPlan plan = intent.Plan;
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            // The snapshot must start strictly after the claim. A claim at 10:00:05 with a
            // snapshot started at 10:00:05 is refused, so orders reported before transmission
            // cannot resolve the exit.
            if (!CompleteLedger(snapshot.Ledger, plan.Parent.Plan.Draft.Account, plan.Connection.Key)
                || !intent.TransmissionClaimedAtUtc.HasValue || snapshot.Ledger.StartedAtUtc <= intent.TransmissionClaimedAtUtc)
                throw new InvalidOperationException("Refresh and complete the broker snapshot after this market exit.");
            // Matches the exact exit order: reference equal to this intent's id, the same client
            // id, and the reserved first order id, seen in the current snapshot.
            ObservedOrder[] matches = [.. snapshot.Ledger.Orders.Where(item => item.ObservedInCurrentSnapshot
                && item.Order.OrderReference == intent.Id && item.Order.ClientId == plan.Connection.ClientId
                && item.Order.OrderId == plan.Reservation.FirstOrderId)];
            // Zero matches, duplicate matches and a working order are all refused.
            if (matches.Length != 1 || !OrderLiquidationContract.Terminal(matches[0]))
                throw new InvalidOperationException("IB has not reported the exact market exit terminal. Working, pending or absence is not confirmation.");
            ObservedOrder exit = matches[0];
            // The reported fill must equal the executions that are on record, and the executions
            // cannot exceed the requested quantity.
            if (exit.LastStatus?.Filled != exit.ExecutionQuantity || exit.ExecutionQuantity > plan.Quantity)
                throw new InvalidOperationException("The exit's executions do not explain its reported fill; refresh the execution history.");
            // Example: open 100 with a requested 60. Executing 60 gives Filled with remaining 40.
            // Executing 25 gives TerminalPartialOrUnfilled with remaining 75.
            decimal remaining = plan.OpenQuantity - exit.ExecutionQuantity;
            bool filled = exit.ExecutionQuantity == plan.Quantity;
            OrderLiquidationIntent reconciled = intent with
            {
                State = filled ? OrderLiquidationState.Filled : OrderLiquidationState.TerminalPartialOrUnfilled,
                ExecutedQuantity = exit.ExecutionQuantity, RemainingExposure = remaining, UpdatedAtUtc = _time.GetUtcNow(),
                Message = (filled ? "The requested market exit is filled. " : $"The market exit ended with {exit.ExecutionQuantity} of {plan.Quantity} executed. ")
                    + $"Remaining bracket exposure: {remaining}. Verify the portfolio in a fresh snapshot."
            };
            // Passes the state read above, whichever of the three transmitted states it was.
            await liquidations!.TransitionAsync(reconciled, intent.State, cancellationToken);
            await JournalOutcome(() => JournalLiquidation(reconciled, CancellationToken.None));
            return reconciled;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Discards a market exit that was never claimed and releases its reserved id.</summary>
    public async Task<OrderLiquidationIntent> DiscardLiquidationAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderLiquidationIntent intent = await Liquidation(id, cancellationToken);
            if (intent.State != OrderLiquidationState.Prepared)
                throw new InvalidOperationException("Only a never-claimed market exit can be discarded.");
            OrderLiquidationIntent discarded = intent with
            {
                State = OrderLiquidationState.Discarded, UpdatedAtUtc = _time.GetUtcNow(),
                Message = "Unsent market exit discarded. No order was sent by this request."
            };
            // The transition comes before the release, so if the transition fails, the reservation
            // stays with the still-prepared intent.
            await liquidations!.TransitionAsync(discarded, OrderLiquidationState.Prepared, cancellationToken);
            orders.ReleaseReservation(intent.Plan.Reservation);
            await JournalOutcome(() => JournalLiquidation(discarded, CancellationToken.None));
            return discarded;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reviews a scheduled close target from fresh, complete account and order snapshots: the
    /// exposure its owned orders explain, and the next owned working order to cancel, if any.
    /// </summary>
    public async Task<ScheduledCloseReview> ReviewScheduledCloseAsync(ScheduledCloseTarget target,
        CancellationToken cancellationToken = default)
    {
        OrderIntent parent = await Get(target.ParentIntentId, cancellationToken);
        BracketDraft draft = parent.Plan.Draft;
        // The target must describe this bracket's own account, connection and instrument.
        if (draft.Account != target.Account || parent.Plan.Connection.Key != target.Connection
            || draft.Instrument.StableKey != target.InstrumentKey)
            throw new InvalidOperationException("The scheduled close target does not match its bracket's account, connection or instrument.");
        OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
        TradingLedgerSnapshot ledger = snapshot.Ledger;
        // Needs a live session on the target connection, a complete account snapshot no older than
        // the policy's MaxAccountAge, and an order ledger from the same connection.
        if (snapshot.Session.State != BrokerConnectionState.Connected || SessionKey(snapshot.Session) != target.Connection
            || !ObservedAccountSnapshots.Complete(target.Account, snapshot.Portfolio, ledger, snapshot.NowUtc, parent.Policy.MaxAccountAge)
            || ledger.Connection != target.Connection)
            throw new InvalidOperationException("The scheduled close needs fresh, complete account and order snapshots of its connection.");
        ObservedOrder[] owned = ExposureOrders(parent, ledger);
        // Any owned order missing from the current snapshot stops the review, because its
        // executions may be incomplete.
        if (owned.Any(item => !item.ObservedInCurrentSnapshot))
            throw new InvalidOperationException("An owned order is not observed in the current snapshot. Reconcile it in Order desk.");
        // SingleOrDefault also throws if more than one owned order matches the entry.
        ObservedOrder entry = owned.SingleOrDefault(item => item.Order.OrderReference == parent.Id
            && item.Order.OrderId == parent.Plan.Reservation.FirstOrderId)
            ?? throw new InvalidOperationException("The bracket entry is not observed. Reconcile it in Order desk.");
        // Example: entry executed 100, original stop executed 30, an earlier exit executed 20,
        // giving open 50.
        decimal open = entry.ExecutionQuantity - owned.Where(item => item != entry).Sum(item => item.ExecutionQuantity);
        decimal position = snapshot.Portfolio.Positions.Where(item => item.Instrument.ConId == draft.Instrument.ConId)
            .Sum(item => item.Quantity);
        // A buy bracket with open 50 needs position +50; a sell bracket needs -50. A negative open
        // quantity is refused.
        if (open < 0 || position != (draft.Direction == OrderDirection.Buy ? open : -open))
            throw new InvalidOperationException("The account position differs from the bracket's explained exposure. Review it in Order desk; nothing was sent.");
        var evidence = new ScheduledCloseEvidence(ledger.Generation, snapshot.Portfolio.Generation, snapshot.NowUtc, open, position, owned);
        // The entry is cancelled first so it cannot add exposure, then the exits in id order.
        ObservedOrder? working = owned.Where(item => !OrderLiquidationContract.Terminal(item))
            .OrderBy(item => item == entry ? 0 : 1).ThenBy(item => item.Order.OrderId).FirstOrDefault();
        // No owned order is still working, so there is nothing to cancel and the review returns
        // only its evidence.
        if (working is null) return new ScheduledCloseReview(evidence, null, null);
        // Legs of the bracket share the parent's reference. The leg offset is the order id minus
        // the first reserved id: with reserved 500 and working 502, the offset is 2.
        if (working.Order.OrderReference == parent.Id)
            return new ScheduledCloseReview(evidence, working.Order.OrderId - parent.Plan.Reservation.FirstOrderId, null);
        // A working owned order that is neither a bracket leg nor a recorded protection must be a
        // market exit.
        OrderProtectionIntent? protection = ledger.Protections.SingleOrDefault(item => item.Id == working.Order.OrderReference);
        if (protection is null)
            throw new InvalidOperationException("A market exit of this bracket is still working. Reconcile it in Order desk; no additional exit is sent.");
        // Offset 1 marks the OCA target of the replacement protection and 0 its stop; the
        // protection id goes with it.
        return new ScheduledCloseReview(evidence, OrderProtectionContract.IsTarget(protection.Plan, working.Order) ? 1 : 0, protection.Id);
    }

    /// <summary>
    /// The exact liquidation plan: every owned order terminal, the open quantity their executions
    /// explain, and the signed account position that must match it.
    /// </summary>
    private static OrderLiquidationPlan ReviewLiquidation(OrderIntent parent, string id, OrderIdReservation reservation,
        decimal quantity, bool acknowledged, OrderRiskContext snapshot)
    {
        BracketDraft draft = parent.Plan.Draft;
        BrokerConnectionIdentity connection = CurrentConnection(snapshot, parent.Plan.Connection.Key);
        TradingLedgerSnapshot ledger = snapshot.Ledger;
        // The ledger may not start before the session connected, so orders and executions come
        // from the current connection.
        if (!CompleteLedger(ledger, draft.Account, connection.Key) || ledger.StartedAtUtc < snapshot.Session.ConnectedAtUtc)
            throw new InvalidOperationException("Refresh the complete order and execution snapshot of this account on the same connection.");
        ObservedOrder[] prior = ExposureOrders(parent, ledger);
        ObservedOrder? entry = prior.SingleOrDefault(item => item.Order.OrderReference == parent.Id
            && item.Order.OrderId == parent.Plan.Reservation.FirstOrderId);
        // A missing entry gives open 0; ValidatePlan decides whether that plan can stand.
        decimal open = entry is null ? 0 : entry.ExecutionQuantity - prior.Where(item => item != entry).Sum(item => item.ExecutionQuantity);
        decimal position = snapshot.Portfolio.Positions.Where(item => item.Instrument.ConId == draft.Instrument.ConId).Sum(item => item.Quantity);
        // Orders on the same account and instrument that this bracket does not own are recorded in
        // the plan as OtherOrders.
        ObservedOrder[] others = [.. ledger.Orders.Where(item => item.ObservedInCurrentSnapshot && item.Order.Account == draft.Account
            && item.Order.Instrument.ConId == draft.Instrument.ConId && !prior.Contains(item))];
        var plan = new OrderLiquidationPlan(parent, id, connection, ledger.Generation, reservation, quantity, open, position,
            prior, snapshot.NowUtc, acknowledged) { OtherOrders = others };
        // Contract violations come back as InvalidOperationException with guidance, so callers see
        // a single exception type.
        try { OrderLiquidationContract.ValidatePlan(plan); }
        catch (InvalidDataException exception)
        {
            throw new InvalidOperationException(exception.Message + " Cancel and reconcile every owned order first. No order was sent.", exception);
        }
        return plan;
    }

    /// <summary>
    /// A fresh review must explain the same exposure with the same order history. This exit's own
    /// record is left out, since once claimed it would otherwise be expected among the orders.
    /// </summary>
    private async Task CheckLiquidationUnchanged(OrderLiquidationPlan plan, CancellationToken token)
    {
        OrderRiskContext snapshot = await WithStoredIntents(token);
        // Only the Liquidations list of the ledger is replaced; all other snapshot fields are
        // kept.
        snapshot = snapshot with { Ledger = snapshot.Ledger with {
            Liquidations = [.. snapshot.Ledger.Liquidations.Where(item => item.Id != plan.Reference)] } };
        // Id, reservation, quantity and acknowledgement are reused from the plan, so only observed
        // evidence can differ.
        OrderLiquidationPlan fresh = ReviewLiquidation(await Get(plan.Parent.Id, token), plan.Reference, plan.Reservation,
            plan.Quantity, plan.UnprotectedRiskAcknowledged, snapshot);
        // The tuples are sorted, so the history compares by content. A new execution on any prior
        // order changes its quantity and counts as a change.
        static IEnumerable<(int, int, long, decimal)> History(OrderLiquidationPlan item) => item.PriorOrders
            .Select(order => (order.Order.ClientId, order.Order.OrderId, order.Order.PermanentId, order.ExecutionQuantity)).Order();
        // Refused when the connection, open quantity, account position or prior order history
        // differs.
        if (fresh.Connection != plan.Connection || fresh.OpenQuantity != plan.OpenQuantity || fresh.AccountPosition != plan.AccountPosition
            || !History(fresh).SequenceEqual(History(plan)))
            throw new InvalidOperationException("The exposure changed since this market exit was prepared. Discard it and review again. No order was sent.");
    }

    /// <summary>
    /// The orders that make up a bracket's exposure: its three legs, every replacement protection
    /// order and every market exit, in client and order id order.
    /// </summary>
    private static ObservedOrder[] ExposureOrders(OrderIntent parent, TradingLedgerSnapshot ledger)
        => [.. ledger.Orders.Where(item => item.Order.Account == parent.Plan.Draft.Account && item.Order.OrderReference == parent.Id)
            .Concat(ProtectionEvidence.Orders(parent, ledger)).Concat(LiquidationEvidence.Orders(parent, ledger)).Distinct()
            .OrderBy(item => item.Order.ClientId).ThenBy(item => item.Order.OrderId)];

    /// <summary>Any prepared or unresolved command on the account, other than ownId.</summary>
    private static bool PendingAccountCommand(OrderRiskContext snapshot, string account, string? ownId)
        => snapshot.Ledger.Protections.Any(item => item.IsPending && item.Plan.Exposure.Parent.Plan.Draft.Account == account)
            || snapshot.Ledger.Liquidations.Any(item => item.Id != ownId && item.IsPending && item.Plan.Parent.Plan.Draft.Account == account)
            || snapshot.Ledger.Cancellations.Any(item => item.IsPending && item.Plan.Target.Order.Account == account)
            || snapshot.Ledger.Amendments.Any(item => item.IsPending && item.Plan.Target.Order.Account == account);

    /// <summary>
    /// A missing store and an unknown id give different messages.
    /// </summary>
    private async Task<OrderLiquidationIntent> Liquidation(string id, CancellationToken token)
        => await (liquidations ?? throw new InvalidOperationException("Liquidation storage is not configured.")).GetAsync(id, token)
            ?? throw new InvalidOperationException("Liquidation not found.");

    /// <summary>
    /// Journaled under the bracket's account and connection key, with the whole intent attached.
    /// </summary>
    private Task JournalLiquidation(OrderLiquidationIntent intent, CancellationToken token)
        => Journal(TradingEventKind.OrderLiquidationChanged, intent.Plan.Parent.Plan.Draft.Account, intent.Plan.Connection.Key,
            intent.Id, intent.Message, token, liquidation: intent);
}
