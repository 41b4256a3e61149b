/*
 * Manages native order amendments from their durable preparation through claim, transmission,
 * discard and reconciliation against fresh broker snapshots. Each public command enters the shared
 * gate, loads the stored amendment and moves it between states with compare-and-swap transitions
 * on the amendment store, releasing the gate in a finally block. Before claiming and again before
 * transport, the amendment is re-reviewed against a fresh account context, and with an account
 * stop-risk budget each review is appended to the trading ledger as evidence. Reconciliation
 * accepts an outcome only when a snapshot started after the claim shows the same order with the
 * requested parameters, a terminal status, or a quantity explained by new exit fills.
 */
using System.Reflection;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class OrderCommandService(
    IBrokerOrderClient orders,
    IOrderIntentStore intents,
    Func<OrderRiskContext> contextProvider,
    IOrderCancellationStore cancellations,
    IOrderAmendmentStore? amendments = null,
    ITradingStore? tradingLedger = null,
    IOrderLiquidationStore? liquidations = null,
    IOrderProtectionStore? protections = null,
    SemaphoreSlim? gate = null,
    TimeProvider? time = null)
{
    /// <summary>
    /// Commands serialize on this one-permit semaphore; each public command below releases it in
    /// its finally block, so a gate passed in by the caller is shared with whatever else holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = gate ?? new(1, 1);
    /// <summary>
    /// All claim, update and reconciliation timestamps come from this provider, so a fake provider
    /// fixes them in tests.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private PaperSessionConsent _consent;
    private PaperSessionConsent _strategyConsent;
    private readonly object _shutdownSync = new();
    private bool _stopping;
    /// <summary>
    /// Callers should check this before using Amendments, which throws when no amendment store was
    /// supplied.
    /// </summary>
    public bool SupportsAmendment => amendments != null;
    public IOrderAmendmentStore Amendments => amendments ?? throw new InvalidOperationException("Amendment storage is not configured.");

    /// <summary>
    /// Prepares a plain amendment of one bracket leg, selected by its offset within the parent's
    /// reserved order ids.
    /// </summary>
    public Task<OrderAmendmentIntent> PrepareAmendmentAsync(
        string parentIntentId,
        int legOffset,
        OrderAmendmentChange change,
        bool linkedOrderRiskAcknowledged,
        CancellationToken cancellationToken = default)
        => PrepareAmendmentSelectionAsync(parentIntentId, legOffset, change,
            linkedOrderRiskAcknowledged, cancellationToken);

    /// <summary>
    /// A protection amendment carries no parent id; the protection id selects the replacement stop
    /// and targetLeg maps to offset 1, otherwise 0.
    /// </summary>
    public Task<OrderAmendmentIntent> PrepareProtectionAmendmentAsync(
        string protectionId,
        OrderAmendmentChange change,
        bool acknowledged,
        CancellationToken token = default,
        bool targetLeg = false)
        => PrepareAmendmentSelectionAsync("", targetLeg ? 1 : 0, change, acknowledged, token,
            protectionId);

    /// <summary>
    /// Passing neither a leg nor a change selects the exit-quantity repair path of the shared
    /// preparation routine.
    /// </summary>
    public Task<OrderAmendmentIntent> PrepareNextExitQuantityRepairAsync(
        string parentIntentId,
        bool linkedOrderRiskAcknowledged,
        CancellationToken cancellationToken = default)
        => PrepareAmendmentSelectionAsync(parentIntentId, null, null,
            linkedOrderRiskAcknowledged, cancellationToken);

    public async Task<OrderAmendmentIntent> SendAmendmentAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            // Reading and checking the stored state inside the gate means two concurrent sends
            // cannot both see Prepared.
            OrderAmendmentIntent intent = await Amendment(id, cancellationToken);
            if (intent.State != OrderAmendmentState.Prepared)
                throw new InvalidOperationException("This amendment was already claimed or resolved. Reconcile it; never resend it.");
            OrderIntent parent = await Get(intent.Plan.ParentIntentId, cancellationToken);
            PaperSessionConsent consent = Consent;
            // Consent is captured once here and compared again before transport, so a change in
            // between stops the send.
            RequireAmendmentConsent(intent.Plan, consent);
            // The BeforeClaim review must still match the stored plan; any drift throws before
            // anything is persisted as claimed.
            await CheckAmendmentUnchanged(parent, intent.Plan, intent.Id, cancellationToken, intent.Id,
                OrderAmendmentRiskStage.BeforeClaim);
            DateTimeOffset claimedAt = _time.GetUtcNow();
            OrderAmendmentIntent claimed = intent with
            {
                State = OrderAmendmentState.TransmissionClaimed,
                TransmissionClaimedAtUtc = claimedAt,
                UpdatedAtUtc = claimedAt,
                PaperConfirmation = consent,
                Message = "Amendment claimed durably. An interruption now requires broker reconciliation."
            };
            // Compare-and-swap before the transport. If this fails, nothing was invoked.
            await Amendments.TransitionAsync(claimed, OrderAmendmentState.Prepared, cancellationToken);
            // Tracks whether the broker call was reached, which decides between StoppedBeforeSend
            // and Uncertain in the catch block.
            bool invoked = false;
            OrderAmendmentIntent sent;
            try
            {
                // A cancellation after the durable claim is still caught below and recorded as
                // StoppedBeforeSend.
                cancellationToken.ThrowIfCancellationRequested();
                // Revalidate immediately before external I/O under the serialization lock.
                await CheckAmendmentUnchanged(parent, intent.Plan, intent.Id, cancellationToken, intent.Id,
                    OrderAmendmentRiskStage.BeforeTransport);
                // Reference comparison against the consent captured before the claim; a renewed or
                // withdrawn confirmation aborts the send.
                if (Consent != consent)
                    throw new InvalidOperationException("Paper confirmation expired or was disabled before amendment.");
                // Set before the call, so an exception thrown from inside AmendOrderAsync is
                // treated as an uncertain outcome, never as not sent.
                invoked = true;
                await orders.AmendOrderAsync(intent.Id, intent.Plan, cancellationToken);
                sent = claimed with
                {
                    State = OrderAmendmentState.SentAwaitingBroker,
                    UpdatedAtUtc = _time.GetUtcNow(),
                    Message = "Native amendment call returned. Refresh the broker snapshot to observe the requested parameters; acceptance and executions remain separate."
                };
                // CancellationToken.None keeps the post-transport record from being abandoned once
                // the broker was called; if this transition fails, the catch records Uncertain
                // because invoked is already true.
                await Amendments.TransitionAsync(sent, OrderAmendmentState.TransmissionClaimed,
                    CancellationToken.None);
                return sent;
            }
            catch (Exception exception)
            {
                // Every failure after the claim disarms before recording the outcome.
                Disarm();
                sent = claimed with
                {
                    State = invoked ? OrderAmendmentState.Uncertain : OrderAmendmentState.StoppedBeforeSend,
                    UpdatedAtUtc = _time.GetUtcNow(),
                    Message = (invoked ? "Amendment outcome uncertain. Reconcile with IB. " : "Stopped before the transport call. ") + exception.Message
                };
                // The state record is attempted but its own failure is ignored, so the caller
                // still receives the original exception wrapped with the stored message.
                try { await Amendments.TransitionAsync(sent, OrderAmendmentState.TransmissionClaimed, CancellationToken.None); }
                catch { }
                throw new InvalidOperationException(sent.Message, exception);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Discarding is only legal for a Prepared amendment, and the transition expects Prepared, so a
    /// concurrent claim makes it fail.
    /// </summary>
    public async Task<OrderAmendmentIntent> DiscardAmendmentAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderAmendmentIntent intent = await Amendment(id, cancellationToken);
            if (intent.State != OrderAmendmentState.Prepared) throw new InvalidOperationException("Only a never-claimed amendment can be discarded.");
            OrderAmendmentIntent discarded = intent with { State = OrderAmendmentState.Discarded, UpdatedAtUtc = _time.GetUtcNow(), Message = "Unsent amendment discarded. No amendment was sent by this request." };
            await Amendments.TransitionAsync(discarded, OrderAmendmentState.Prepared, cancellationToken);
            return discarded;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Confirms an amendment from broker evidence alone; it never resends, and it throws whenever
    /// the evidence is incomplete or contradictory.
    /// </summary>
    public async Task<OrderAmendmentIntent> ReconcileAmendmentAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnterCommandAsync(cancellationToken);
        try
        {
            OrderAmendmentIntent intent = await Amendment(id, cancellationToken);
            // Only states that may have reached the broker are reconciled; Prepared, discarded or
            // already reconciled amendments are rejected.
            if (intent.State is not (OrderAmendmentState.TransmissionClaimed
                or OrderAmendmentState.SentAwaitingBroker or OrderAmendmentState.Uncertain))
                throw new InvalidOperationException("Select a transmitted or uncertain amendment.");
            OrderIntent parent = await Get(intent.Plan.ParentIntentId, cancellationToken);
            OrderRiskContext snapshot = await WithStoredIntents(cancellationToken);
            TradingLedgerSnapshot ledger = snapshot.Ledger;
            RequireCancellationLedger(OrderAmendmentContract.Baseline(intent.Plan), snapshot);
            // The snapshot must have started strictly after the claim; for example a claim at
            // 10:00:05 and a snapshot started at 10:00:05 is rejected, because it could predate
            // the call.
            if (!intent.TransmissionClaimedAtUtc.HasValue || ledger.StartedAtUtc <= intent.TransmissionClaimedAtUtc)
                throw new InvalidOperationException("Refresh and complete the broker snapshot after this amendment attempt.");
            BrokerOrder expected = intent.Plan.Target.Order;
            // Exactly one order with the same permanent id must be present in the current
            // snapshot; zero or several matches, or a differing client, order or parent id, is
            // treated as rebinding.
            ObservedOrder[] matches = ledger.Orders.Where(item => item.ObservedInCurrentSnapshot && item.Order.PermanentId == expected.PermanentId).ToArray();
            if (matches.Length != 1 || !SameOrderIdentity(matches[0].Order, expected)) throw new InvalidOperationException("The exact order is absent or rebound. No resend is allowed.");
            ObservedOrder source = matches[0];
            BrokerOrderStatus? exactStatus = source.LastStatus;
            // The last status must carry the same four identifiers as the planned order, so a
            // status from a different order cannot confirm this one.
            if (exactStatus == null || exactStatus.PermanentId != expected.PermanentId || exactStatus.ClientId != expected.ClientId
                || exactStatus.OrderId != expected.OrderId || exactStatus.ParentId != expected.ParentId)
                throw new InvalidOperationException("A consistent broker status is required.");
            // A completed order's own status is preferred over the last status event.
            string status = source.Order.Completed ? source.Order.Status : exactStatus.Status;
            bool terminal = status is "Cancelled" or "ApiCancelled" or "Filled";
            bool exitRebalance = !terminal && RebalancedExitQuantity(parent, intent.Plan, source, snapshot);
            // Accepts an OCA replacement whose non-quantity fingerprint matches while its quantity
            // shrank, for example 100 expected and 60 observed, still Submitted or PreSubmitted
            // with no parameter issue.
            bool inheritedQuantityChange = !terminal
                && intent.Plan.ReplacementStop?.Plan.OcaTarget != null
                && OrderAmendmentContract.Fingerprint(intent.Plan.ExpectedNativeQuantityIndependentFingerprint)
                && source.Order.NativeQuantityIndependentFingerprint
                    == intent.Plan.ExpectedNativeQuantityIndependentFingerprint
                && source.Order.Quantity is decimal actualQuantity && actualQuantity > 0
                && actualQuantity < expected.Quantity
                && status is "Submitted" or "PreSubmitted"
                && string.IsNullOrEmpty(source.Order.NativeParametersIssue);
            // Only the ordinary outcome needs an exact echo; terminal, rebalanced and inherited
            // cases were checked above.
            if (!terminal && !exitRebalance && !inheritedQuantityChange)
            {
                // Quantity must equal the requested total or, with no quantity change, the
                // original; for example an unchanged quantity of 100 must still read 100, and each
                // requested price must be echoed exactly.
                bool confirmed = status is "Submitted" or "PreSubmitted"
                    && source.Order.NativeParametersFingerprint == intent.Plan.ExpectedNativeFingerprint
                    && string.IsNullOrEmpty(source.Order.NativeParametersIssue)
                    && source.Order.Quantity == (intent.Plan.Change.TotalQuantity ?? expected.Quantity)
                    && (intent.Plan.Change.LimitPrice is not decimal limitPrice || source.Order.LimitPrice == limitPrice)
                    && (intent.Plan.Change.StopPrice is not decimal stopPrice || source.Order.StopPrice == stopPrice)
                    && (intent.Plan.Change.TrailingAmount is not decimal trailingAmount || source.Order.TrailingAmount == trailingAmount);
                if (!confirmed) throw new InvalidOperationException("IB has not reported the complete requested native parameters on an accepted order. A different echo, PendingSubmit, Inactive or absence is not confirmation.");
            }
            // Protection amendments get an extra check of the replacement result before any state
            // is recorded.
            if (intent.Plan.ReplacementStop != null)
                RequireProtectionAmendmentResult(intent, source, snapshot);
            OrderAmendmentIntent reconciled = intent with
            {
                State = terminal ? OrderAmendmentState.TerminalBeforeConfirmation
                    : exitRebalance ? OrderAmendmentState.ObservedRebalancedQuantity : OrderAmendmentState.ObservedRequestedParameters,
                UpdatedAtUtc = _time.GetUtcNow(),
                Message = terminal ? "The exact order is terminal. This does not establish whether the amendment was accepted before termination; inspect executions and protections."
                    : exitRebalance ? "New exit executions changed the exposure. The accepted exit now matches that exposure with all other native parameters preserved. Recalculate any remaining repair; this does not prove that this request caused the change."
                    : inheritedQuantityChange ? "The requested OCA price parameters are observed with a proportionally reduced quantity. Effective linked fills and the fresh account explain the reduction; other native parameters match."
                    : "A fresh accepted order observation matches the complete requested native parameters. This does not establish causality, execution or continued protection."
            };
            // The transition expects the state read at the start, so a concurrent reconciliation
            // of the same amendment fails instead of overwriting.
            await Amendments.TransitionAsync(reconciled, intent.State, cancellationToken);
            return reconciled;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Decides whether a quantity change is explained by new exit fills rather than by this
    /// request, returning false on any missing or inconsistent evidence.
    /// </summary>
    private static bool RebalancedExitQuantity(OrderIntent parent, OrderAmendmentPlan plan,
        ObservedOrder observed, OrderRiskContext snapshot)
    {
        // Requires a quantity change, positive planned open quantity, valid fingerprints, an
        // unchanged non-quantity fingerprint and a live Submitted or PreSubmitted order.
        if (plan.Change.TotalQuantity == null || plan.Protection.OpenQuantity == null
            || plan.Protection.OpenQuantity.Value <= 0
            || !OrderAmendmentContract.Fingerprint(observed.Order.NativeParametersFingerprint)
            || observed.Order.Completed
            || observed.LastStatus?.Status is not ("Submitted" or "PreSubmitted")
            || !OrderAmendmentContract.Fingerprint(plan.Target.Order.NativeQuantityIndependentFingerprint)
            || observed.Order.NativeQuantityIndependentFingerprint
                != plan.Target.Order.NativeQuantityIndependentFingerprint
            || !string.IsNullOrEmpty(observed.Order.NativeParametersIssue)) return false;
        try
        {
            ExitQuantityRepairReview fresh = ExitQuantityRepairEvaluator.Evaluate(parent, snapshot);
            // Example: planned open 100, fresh open 60, filled 40; the order must show quantity
            // 100 equal to 40 plus 60 and remaining 60, otherwise false.
            if (fresh.OpenQuantity >= plan.Protection.OpenQuantity.Value
                || observed.LastStatus.Filled == null
                || observed.Order.Quantity != observed.LastStatus.Filled + fresh.OpenQuantity
                || observed.LastStatus.Remaining != fresh.OpenQuantity) return false;
            // Every bracket order seen at review must still be present, with fills not decreasing;
            // the parent leg, whose ParentId is 0, must show exactly the same fill.
            foreach (ObservedOrder before in plan.Bracket)
            {
                ObservedOrder? current = snapshot.Ledger.Orders.SingleOrDefault(item =>
                    SameOrderIdentity(item.Order, before.Order));
                if (current == null || !current.ObservedInCurrentSnapshot
                    || current.LastStatus?.Filled < before.LastStatus!.Filled
                    || before.Order.ParentId == 0 && current.LastStatus?.Filled != before.LastStatus.Filled)
                    return false;
            }
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Builds an amendment plan on top of the cancellation review of the same leg, adding the
    /// change, exit orders and the validator's nominal stop risk.
    /// </summary>
    private static OrderAmendmentPlan ReviewAmendment(OrderIntent parent, int legOffset,
        OrderAmendmentChange change, bool acknowledged, OrderRiskContext snapshot, OrderAmendmentRiskTrace? trace = null)
    {
        // Reusing the cancellation review applies the same target, account, connection and
        // acknowledgement checks as cancelling that leg.
        OrderCancellationPlan baseline = ReviewCancellation(parent, legOffset, acknowledged, snapshot);
        decimal nominalStopRisk = OrderAmendmentRiskValidator.Validate(parent, legOffset, change, snapshot, trace);
        // Exit orders are those referencing the parent intent id on the target's account, ordered
        // by order id.
        ObservedOrder[] exits = [.. snapshot.Ledger.Orders.Where(item => item.Order.OrderReference == parent.Id
            && item.Order.Account == baseline.Target.Order.Account).OrderBy(item => item.Order.OrderId)];
        return new OrderAmendmentPlan(baseline.ParentIntentId, baseline.Connection, baseline.TradingGeneration,
            baseline.Target, baseline.AccountPosition, baseline.Protection, acknowledged,
            baseline.ReviewedAtUtc, change, exits, nominalStopRisk, "");
    }

    /// <summary>
    /// Rebuilds the review from current state and requires it to equal the stored plan, recording
    /// risk evidence for the given stage.
    /// </summary>
    private async Task CheckAmendmentUnchanged(OrderIntent parent, OrderAmendmentPlan plan,
        string ownId, CancellationToken token, string amendmentId, OrderAmendmentRiskStage stage)
    {
        OrderRiskContext snapshot = await AmendmentContext(ownId, token);
        // Without a replacement stop the offset is the target order id minus the first reserved
        // id, for example 502 minus 500 gives 2; with one it is 1 for the target leg, else 0.
        int bracketOffset = plan.ReplacementStop == null
            ? plan.Target.Order.OrderId - parent.Plan.Reservation.FirstOrderId
            : DorneRa.Domain.OrderProtectionContract.IsTarget(plan.ReplacementStop.Plan,
                plan.Target.Order) ? 1 : 0;
        await ReviewAmendmentWithEvidenceAsync(parent, plan.ReplacementStop, bracketOffset,
            plan.Change, plan.LinkedOrderRiskAcknowledged, snapshot, amendmentId, stage, plan, token);
    }

    /// <summary>
    /// Loads a fresh context and refuses to continue while any other command on the same account is
    /// pending or any intent is still Prepared.
    /// </summary>
    private async Task<OrderRiskContext> AmendmentContext(string? ownId, CancellationToken token)
    {
        OrderRiskContext snapshot = await WithStoredIntents(token);
        bool pending = snapshot.Ledger.Protections.Any(item => item.IsPending
            && item.Plan.Exposure.Parent.Plan.Draft.Account == snapshot.Ledger.Account)
            || snapshot.Ledger.Liquidations.Any(item => item.IsPending
                && item.Plan.Parent.Plan.Draft.Account == snapshot.Ledger.Account)
            || snapshot.Ledger.Cancellations.Any(item => item.IsPending
                && item.Plan.Target.Order.Account == snapshot.Ledger.Account)
            || snapshot.Ledger.Amendments.Any(item => item.Id != ownId && item.IsPending
                && item.Plan.Target.Order.Account == snapshot.Ledger.Account)
            || snapshot.Ledger.Intents.Any(item =>
                item.Plan.Draft.Account == snapshot.Ledger.Account
                && item.State == OrderIntentState.Prepared);
        if (pending) throw new InvalidOperationException("Resolve other prepared or unresolved account commands before amending an order.");
        // Own amendment is removed from the returned ledger so later reviews do not count it as
        // existing exposure.
        return snapshot with { Ledger = snapshot.Ledger with {
            Amendments = [.. snapshot.Ledger.Amendments.Where(item => item.Id != ownId)] } };
    }

    /// <summary>
    /// Consent is checked by the cancellation rules applied to the amendment's baseline
    /// cancellation plan.
    /// </summary>
    private static void RequireAmendmentConsent(OrderAmendmentPlan plan, PaperSessionConsent consent)
        => RequireCancellationConsent(OrderAmendmentContract.Baseline(plan), consent);

    private async Task<OrderAmendmentIntent> Amendment(string id, CancellationToken token)
        => await Amendments.GetAsync(id, token) ?? throw new InvalidOperationException("Amendment not found.");

    /// <summary>
    /// Without an account stop-risk budget the review is direct; with one, each review is journaled
    /// before its result is acted on.
    /// </summary>
    private async Task<OrderAmendmentPlan> ReviewAmendmentWithEvidenceAsync(OrderIntent parent,
        OrderProtectionIntent? replacement, int offset, OrderAmendmentChange change, bool acknowledged,
        OrderRiskContext snapshot, string amendmentId, OrderAmendmentRiskStage stage,
        OrderAmendmentPlan? expected, CancellationToken token, int stabilityRetries = 2)
    {
        if (!parent.Policy.MaxAccountStopRisk.HasValue)
        {
            OrderAmendmentPlan direct = replacement == null
                ? ReviewAmendment(parent, offset, change, acknowledged, snapshot)
                : ReviewProtectionAmendment(parent, replacement, change,
                    acknowledged, snapshot, offset == 1);
            // When an expected plan is supplied, any difference from the recomputed review throws.
            if (expected != null) RequireSameAmendmentReview(direct, expected);
            return direct;
        }
        // A budgeted amendment cannot proceed without the trading ledger, and this throws before
        // any journal write.
        if (tradingLedger == null)
            throw new InvalidOperationException("An amendment with an account stop-risk budget requires a durable risk journal. No command was sent.");
        // The captured inputs, not the live snapshot, are what get evaluated and stored, so the
        // journaled check can be evaluated again from its own record.
        OrderRiskContext captured = CaptureAmendmentRiskInputs(snapshot);
        // Each check gets a fresh id of IBAR- plus 32 hex digits, which is reused as the event id
        // and inside the generation key.
        var check = Normalize(new OrderAmendmentRiskCheck { Id = "IBAR-" + Guid.NewGuid().ToString("N"), AmendmentId = amendmentId, Stage = stage,
            ProductVersion = typeof(OrderCommandService).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()!.InformationalVersion,
            Parent = parent with { Reconciliation = null }, ReplacementStop = replacement, LegOffset = offset,
            Change = change, LinkedRiskAcknowledged = acknowledged, Context = captured, ExpectedReview = expected });
        (OrderAmendmentPlan plan, OrderAmendmentRiskReport report) = EvaluateAmendmentRiskCheck(check);
        check = check with { Report = report };
        var ev = new TradingEvent { Id = check.Id, Kind = TradingEventKind.OrderAmendmentRiskChecked,
            Account = check.Parent.Plan.Draft.Account, Connection = BrokerConnectionIdentity.From(captured.Session).Key,
            Generation = "amend-risk:" + check.Id, ReceivedAtUtc = captured.NowUtc, AmendmentRiskCheck = check,
            Message = report.Allowed ? "Amendment risk check passed; this is not broker acceptance." : string.Join("\n", report.Reasons) };
        // Even a refused report is appended first; a cancelled token rethrows after disarming, and
        // any other failure is wrapped as not sent.
        try { await tradingLedger.AppendAsync(ev, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { Disarm(); throw; }
        catch (Exception exception) { Disarm(); throw new InvalidOperationException("The amendment risk check could not be recorded. No command was sent by this attempt.", exception); }
        if (!report.Allowed) throw new InvalidOperationException(string.Join("\n", report.Reasons));
        // Immediately before transport the stored check is re-evaluated against a newly captured
        // context, and any difference in the serialized report means risk moved while the proof
        // was being written.
        if (stage == OrderAmendmentRiskStage.BeforeTransport)
        {
            OrderRiskContext refreshed = await AmendmentContext(amendmentId, token);
            var current = EvaluateAmendmentRiskCheck(check with { Context = CaptureAmendmentRiskInputs(refreshed) }).Report;
            if (JsonSerializer.Serialize(current) != JsonSerializer.Serialize(check.Report))
            {
                // With the default of 2 retries, three journaled evaluations are made at most; a
                // third mismatch throws before transport.
                if (stabilityRetries == 0)
                    throw new InvalidOperationException("Account risk kept changing during proof persistence. Stopped before transport; reconcile and review again.");
                return await ReviewAmendmentWithEvidenceAsync(parent, replacement, offset, change,
                    acknowledged, refreshed, amendmentId, stage, expected, token, stabilityRetries - 1);
            }
        }
        return plan;
    }
    /// <summary>
    /// Only pending amendments and protection amendments remain in the captured ledger, so settled
    /// plain amendments do not enter the risk inputs.
    /// </summary>
    private static OrderRiskContext CaptureAmendmentRiskInputs(OrderRiskContext snapshot)
        => OrderRiskInputs.Capture(snapshot with { Ledger = snapshot.Ledger with {
            Amendments = [.. snapshot.Ledger.Amendments.Where(a => a.IsPending || a.Plan.ReplacementStop != null)] } });
}
