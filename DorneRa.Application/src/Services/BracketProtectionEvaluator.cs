/*
 * Reconciles an order intention's three prepared bracket orders (entry, target, stop) against a
 * ledger snapshot and reduces the evidence to one BracketProtectionState with a single reason.
 * Evaluate runs a fixed sequence of checks (identity, contract and side, execution consistency,
 * fill arithmetic, snapshot completeness, replacement exits, sizing and OCA grouping), and the
 * first failing check decides the outcome, so reordering them changes which state is reported.
 * EvaluateLive and EvaluateObserved both start from Evaluate, pass NotTransmitted and Closed
 * through unchanged, require fresh complete snapshots, and then ReconcilePosition compares the
 * signed open quantity with the account position. Status, IsClosed, Accepted and SupportedStop
 * interpret broker status strings and stop parameters for those checks.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Conservative read-only reconciliation of the three exact prepared legs. It never certifies
/// execution price; missing, foreign, invalid or incomplete evidence fails closed.
/// </summary>
public static class BracketProtectionEvaluator
{
    public static BracketProtectionAssessment Evaluate(OrderIntent intent, TradingLedgerSnapshot ledger)
    {
        // These three values are captured by Outcome, so each outcome reports whatever has been
        // assigned so far; outcomes returned before the arithmetic further down carry nulls.
        decimal? open = null, stopRemaining = null, targetRemaining = null;
        // Every return in Evaluate goes through this local function, which wraps its single reason
        // in a one-element list.
        BracketProtectionAssessment Outcome(BracketProtectionState state, string reason) => new(
            intent.Id,
            state,
            open,
            stopRemaining,
            targetRemaining,
            [reason]);

        // Intentions that never reached transport are answered without reading the ledger at all.
        if (intent.State is OrderIntentState.StoppedBeforeSend or OrderIntentState.Prepared or OrderIntentState.Discarded)
            return Outcome(BracketProtectionState.NotTransmitted, "No transport call was recorded for this intention.");

        var plan = intent.Plan;
        var draft = plan.Draft;
        // A ledger from another account or connection key cannot testify about this intention, so
        // nothing further is inspected.
        if (ledger.Account != draft.Account || ledger.Connection != plan.Connection.Key)
            return Outcome(
                BracketProtectionState.Indeterminate,
                "This ledger does not belong to the intention's account and connection.");

        // Orders without a unique modern orderRef are deliberately excluded, including orders that
        // may belong to another client. A later snapshot may replace a non-current planned order.
        var legs = ledger.Orders
            .Where(item => item.Order.Account == draft.Account && item.Order.OrderReference == intent.Id)
            .ToArray();
        // The reservation fixes the entry at first, the target at first + 1 and the stop at first
        // + 2; the upper bound keeps first + 2 within int range.
        int first = plan.Reservation.FirstOrderId;
        const int legCount = 3;
        // Exactly three orderRef matches are required, and each reserved id must occur exactly
        // once under the plan's client id. With first = 100, the ids 100, 101 and 102 must each
        // appear once, so a duplicate or a gap fails.
        if (legs.Length != legCount || first < 0 || first > int.MaxValue - 2
            || !Enumerable.Range(first, legCount).All(id => legs.Count(item =>
                item.Order.OrderId == id && item.Order.ClientId == plan.Connection.ClientId) == 1))
            return Outcome(
                BracketProtectionState.Indeterminate,
                "All three exact bracket identities are required; a missing leg is not proof of cancellation.");
        // Because the ids were just proven consecutive, sorting by id maps positions 0, 1 and 2 to
        // entry, target and stop.
        legs = legs.OrderBy(item => item.Order.OrderId).ToArray();
        var entry = legs[0];
        var target = legs[1];
        var stop = legs[2];
        // For a Buy draft the entry must be BUY with ParentId 0, and both exits must be SELL with
        // ParentId equal to first; a Sell draft swaps the sides.
        string entrySide = draft.Direction == OrderDirection.Buy ? "BUY" : "SELL";
        if (legs.Any(item => item.Order.Instrument.ConId != draft.Instrument.ConId
            || item.Order.Side != (item == entry ? entrySide : (entrySide == "BUY" ? "SELL" : "BUY"))
            || item.Order.ParentId != (item == entry ? 0 : first)))
            return Outcome(
                BracketProtectionState.Indeterminate,
                "The observed contract, sides or parent links differ from the prepared bracket.");
        // A status report is optional, but when present it must repeat the order's ids; a
        // permanent id is only compared when the status reports a positive one.
        if (legs.Any(item => item.LastStatus is { } status
            && (status.OrderId != item.Order.OrderId || status.ClientId != item.Order.ClientId
                || status.ParentId != item.Order.ParentId
                || (status.PermanentId > 0 && status.PermanentId != item.Order.PermanentId))))
            return Outcome(
                BracketProtectionState.Indeterminate,
                "A cumulative status has inconsistent order identities.");

        // Superseded executions are ignored; each remaining one is linked to a leg only through a
        // positive permanent id.
        foreach (var execution in ledger.Executions.Where(item => !item.Superseded).Select(item => item.Execution))
        {
            var leg = legs.FirstOrDefault(item => item.Order.PermanentId > 0
                && item.Order.PermanentId == execution.PermanentId);
            if (leg is null)
            {
                // Executions of unrelated orders are skipped, but one that carries this
                // intention's reference and matches no leg means the history is not understood.
                if (execution.OrderReference == intent.Id)
                    return Outcome(
                        BracketProtectionState.Indeterminate,
                        "An execution carrying this intention reference cannot be matched to a known permanent order identity.");
                continue;
            }

            // Execution sides BOT and SLD are translated to the order vocabulary; any other value
            // is compared as it is.
            string side = execution.Side switch {
                "BOT" => "BUY",
                "SLD" => "SELL",
                _ => execution.Side
            };
            // An execution with an empty reference is accepted; a different non-empty reference is
            // a conflict.
            if (execution.Account != draft.Account || execution.Instrument.ConId != draft.Instrument.ConId
                || side != leg.Order.Side
                || (!string.IsNullOrEmpty(execution.OrderReference) && execution.OrderReference != intent.Id))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "Execution contract, account, side or reference conflicts with its permanent order identity.");
        }

        // Decimal subtraction and Sum can throw OverflowException; the handler at the end turns
        // that into Indeterminate.
        try
        {
            // For every leg, 0 ≤ filled ≤ quantity and quantity > 0 must hold, the ledger's
            // execution quantity must equal the cumulative filled count, and a Filled status
            // requires filled == quantity.
            if (legs.Any(item => item.LastStatus?.Filled is not { } filled || item.Order.Quantity is not { } quantity
                || filled < 0 || quantity < filled || quantity <= 0
                || item.ExecutionQuantity != filled || Status(item) == "Filled" && filled != quantity))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "Cumulative fills and effective executions are missing or disagree; reconcile execution history.");

            // Protection must cover the strategy's conservative remaining exposure. Manual
            // account orders may relieve it, so non-matching orders and status-only activity
            // remain in the separate safety review.
            IReadOnlyList<ObservedOrder> liquidationOrders, protectionOrders;
            try
            {
                // Either evidence helper may reject the ledger with InvalidOperationException,
                // whose message becomes the reason.
                liquidationOrders = LiquidationEvidence.Orders(intent, ledger);
                protectionOrders = ProtectionEvidence.Orders(intent, ledger);
            }
            catch (InvalidOperationException exception)
            {
                return Outcome(BracketProtectionState.Indeterminate, exception.Message);
            }
            // Net exposure is the entry's executions minus every exit-side execution. For example,
            // entry 10, target 3, stop 0, liquidation 2 and protection 0 give open = 5.
            open = entry.ExecutionQuantity - target.ExecutionQuantity - stop.ExecutionQuantity
                - liquidationOrders.Sum(item => item.ExecutionQuantity)
                - protectionOrders.Sum(item => item.ExecutionQuantity);
            // A negative value means more was exited than entered, which only the live account can
            // explain.
            if (open < 0)
                return Outcome(
                    BracketProtectionState.AccountReview,
                    "Exit executions exceed entry executions; inspect the current account position.");
            // This check runs before the snapshot-completeness check, so fully terminal history
            // with zero exposure counts as Closed even from an older snapshot.
            if (legs.All(IsClosed) && liquidationOrders.All(OrderLiquidationContract.Terminal)
                && protectionOrders.All(IsClosed) && open == 0)
            {
                targetRemaining = stopRemaining = 0m;
                return Outcome(
                    BracketProtectionState.Closed,
                    "Recorded terminal legs and reconciled executions leave no bracket exposure. This is historical evidence, not the current account position.");
            }

            // Every later outcome describes working orders or open exposure, so from here the
            // ledger must be Ready, all three collections complete, and each involved order seen
            // in the current snapshot.
            if (ledger.State != TradingLedgerState.Ready || !ledger.OpenOrdersComplete
                || !ledger.ExecutionsComplete || !ledger.CompletedOrdersComplete
                || legs.Any(item => !item.ObservedInCurrentSnapshot)
                || liquidationOrders.Concat(protectionOrders).Any(item => !item.ObservedInCurrentSnapshot))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "A complete current order/execution snapshot is required for outstanding exposure or orders.");
            // For a working leg, Remaining must equal quantity minus filled; quantity 10 with 4
            // filled must report 6.
            if (legs.Any(item => !IsClosed(item)
                && (item.LastStatus?.Remaining is not { } leftover || leftover < 0
                    || leftover != (item.Order.Quantity - item.LastStatus!.Filled))))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "Working-order remaining quantities are missing or inconsistent with cumulative fills.");

            // Working protection orders are classed by type: LMT orders act as targets, and STP or
            // TRAIL orders act as stops.
            var workingTargets = protectionOrders.Where(item => !IsClosed(item) && item.Order.OrderType == "LMT")
                .ToArray();
            var workingStops = protectionOrders.Where(item => !IsClosed(item)
                && (item.Order.OrderType is "STP" or "TRAIL"))
                .ToArray();
            // A working replacement target is allowed only once the original target is closed, and
            // it then stands in for it; two working targets would double the exit.
            if (workingTargets.Length > 1 || workingTargets.Length == 1 && !IsClosed(target))
                return Outcome(
                    BracketProtectionState.Conflict,
                    "Multiple working targets could reverse the position; coverage cannot be certified.");
            if (workingTargets.Length == 1) target = workingTargets[0];
            // Stops follow the same rule: one working replacement, only after the original stop
            // has closed.
            if (workingStops.Length > 1 || workingStops.Length == 1 && !IsClosed(stop))
                return Outcome(
                    BracketProtectionState.Conflict,
                    "Multiple working stops could reverse the position; coverage cannot be certified.");
            if (workingStops.Length == 1) stop = workingStops[0];

            // Closed exits count as zero remaining; otherwise the remaining quantity comes from
            // the last status report.
            targetRemaining = IsClosed(target) ? 0 : target.LastStatus!.Remaining;
            stopRemaining = IsClosed(stop) ? 0 : stop.LastStatus!.Remaining;
            // Entry is closed and nothing is open, yet the Closed test failed, so some exit or
            // extra order is still not terminal.
            if (open == 0 && IsClosed(entry))
                return Outcome(
                    BracketProtectionState.OrphanedExit,
                    "Entry exposure is closed, but at least one exit is not confirmed cancelled or filled.");
            // With open = 5, a stop or target still working for 6 would overshoot and reverse the
            // position.
            if (open > 0 && ((targetRemaining > open) || (stopRemaining > open)))
                return Outcome(
                    BracketProtectionState.Conflict,
                    "An exit quantity exceeds the reconciled open exposure and could reverse the position.");
            // Target and stop may be replacements at this point, so they are checked against the
            // same type, price and stop rules as the prepared legs.
            if (entry.Order.Quantity > draft.Quantity || entry.Order.OrderType != "LMT"
                || entry.Order.LimitPrice is null or <= 0 || target.Order.OrderType != "LMT"
                || target.Order.LimitPrice is null or <= 0 || !SupportedStop(stop, draft))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "Order sizing/type or stop parameters differ from the supported prepared protection.");

            // A replacement stop with its own reference defines the group the target must share;
            // otherwise the intention id is the group. OcaType 2 is required on both exits.
            string expectedGroup = stop.Order.OrderReference == intent.Id ? intent.Id : stop.Order.OrderReference;
            if (!IsClosed(target) && !IsClosed(stop)
                && (target.Order.OrderReference != expectedGroup || target.Order.OcaGroup != expectedGroup
                        || stop.Order.OcaGroup != expectedGroup || target.Order.OcaType != 2 || stop.Order.OcaType != 2))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "The expected proportional OCA group with blocking is not observed on both exits.");
            // At this point the entry is still working with no net exposure, so the bracket can
            // only be awaiting its entry: all three legs accepted and each exit sized to the
            // entry's remaining quantity, e.g. 10/10/10.
            if (open == 0)
            {
                if (Accepted(entry) && Accepted(target) && Accepted(stop)
                    && targetRemaining == entry.LastStatus!.Remaining && stopRemaining == entry.LastStatus.Remaining)
                    return Outcome(
                        BracketProtectionState.AwaitingEntry,
                        "No entry execution is recorded; the accepted bracket is awaiting entry. Child activation is not yet proven.");
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "The pending entry does not have two accepted exits sized for its remaining quantity.");
            }
            // Open exposure is positive here, and coverage depends on the stop alone: it must be
            // accepted, not held, and remaining exactly equal to open.
            if (!Accepted(stop) || !string.IsNullOrWhiteSpace(stop.LastStatus!.WhyHeld)
                || stopRemaining != open)
                return Outcome(
                    BracketProtectionState.PartiallyConfirmed,
                    "The open exposure lacks an accepted, unheld stop with exactly matching remaining quantity.");
            // Even with a matching stop, a still-working entry can fill further and outgrow the
            // stop.
            if (!IsClosed(entry))
                return Outcome(
                    BracketProtectionState.Indeterminate,
                    "The partially filled entry can still increase exposure. Review entry and child quantities before adding risk.");

            // The target's coverage only changes the wording of the reason, never the state.
            bool targetProtects = Accepted(target) && string.IsNullOrWhiteSpace(target.LastStatus!.WhyHeld)
                && targetRemaining == open;
            string detail = targetProtects ? "Target quantity also matches." : "The target is absent, held or does not fully cover the exposure; inspect it separately.";
            return Outcome(
                BracketProtectionState.StopCovered,
                $"An accepted, unheld stop matches the observed open exposure. {detail} Execution price is not guaranteed.");
        }
        catch (OverflowException)
        {
            return Outcome(BracketProtectionState.Indeterminate,
                "Observed quantities exceed the supported numeric range.");
        }
    }

    /// <summary>
    /// Requires current broker/account/ledger snapshots and never relieves exposure from stale
    /// execution history or from the orders belonging to another bracket in the same connection.
    /// </summary>
    public static BracketProtectionAssessment EvaluateLive(
        OrderIntent intent, OrderRiskContext context)
    {
        // The ledger assessment is computed first; the live checks below can only downgrade it.
        var result = Evaluate(intent, context.Ledger);
        // Untransmitted and Closed results do not depend on a live session, so they pass through
        // unchanged.
        if (result.State is BracketProtectionState.NotTransmitted or BracketProtectionState.Closed)
            return result;
        var session = context.Session;
        var portfolio = context.Portfolio;
        // Both snapshots must have started no earlier than the current connection, belong to this
        // account and connection, and be complete. The last account update may not lie in the
        // future and must be within MaxAccountAge: with a 30-second limit, an update 10 seconds
        // old passes and one 45 seconds old fails.
        bool current = session.State == BrokerConnectionState.Connected
            && session.ConnectedAtUtc is { } connected
            && BrokerConnectionIdentity.From(session).Key == intent.Plan.Connection.Key
            && context.Ledger.StartedAtUtc is { } ledgerStarted
            && !(ledgerStarted < connected)
            && portfolio.State == PortfolioState.Ready && portfolio.AccountReady
            && portfolio.PositionsComplete && portfolio.ValuesComplete
            && portfolio.Account == intent.Plan.Draft.Account
            && portfolio.Connection == intent.Plan.Connection.Key
            && portfolio.StartedAtUtc is { } portfolioStarted
            && !(portfolioStarted < connected)
            && portfolio.LastReceivedAtUtc is { } received
            && received <= context.NowUtc
            && context.NowUtc - received <= intent.Policy.MaxAccountAge;
        // The record copy keeps the computed quantities and replaces only the state and reason.
        if (!current)
            return result with
            {
                State = BracketProtectionState.Indeterminate,
                Reasons = ["Live protection requires a connected session and complete current account and order snapshots."]
            };
        return ReconcilePosition(intent, portfolio, result);
    }

    /// <summary>
    /// Applies the same complete-snapshot rules to already captured observed accounting, including
    /// cancelled activity that carries no current execution quantity.
    /// </summary>
    public static BracketProtectionAssessment EvaluateObserved(
        OrderIntent intent, PortfolioSnapshot portfolio, TradingLedgerSnapshot ledger,
        DateTimeOffset now, TimeSpan maxAge)
    {
        // Same flow as EvaluateLive, but completeness and age are judged against the
        // caller-supplied clock and maximum age rather than a session.
        var result = Evaluate(intent, ledger);
        if (result.State is BracketProtectionState.NotTransmitted or BracketProtectionState.Closed)
            return result;
        if (!ObservedAccountSnapshots.Complete(intent.Plan.Draft.Account, portfolio, ledger, now, maxAge))
            return result with {
                State = BracketProtectionState.Indeterminate,
                Reasons = ["Observed protection needs complete, matching account and order snapshots at the analysis clock."]
            };

        return ReconcilePosition(intent, portfolio, result);
    }

    /// <summary>
    /// Checks the assessment against the account position; it can downgrade to AccountReview or
    /// Indeterminate but never upgrades a result.
    /// </summary>
    private static BracketProtectionAssessment ReconcilePosition(
        OrderIntent intent, PortfolioSnapshot portfolio, BracketProtectionAssessment result)
    {
        // Results without an open quantity, or already reporting BlocksNewEntries, are returned
        // unchanged.
        if (result.OpenQuantity is not { } open || result.BlocksNewEntries) return result;
        try
        {
            // The bracket's exposure is signed by direction: a Sell bracket with open = 5 expects
            // an account position of -5.
            decimal signed = intent.Plan.Draft.Direction == OrderDirection.Buy ? open : -open;
            // All position rows for the instrument's ConId are summed, and the total must equal
            // the signed exposure exactly.
            decimal actual = portfolio.Positions.Where(item => item.Instrument.ConId == intent.Plan.Draft.Instrument.ConId)
                .Sum(item => item.Quantity);
            // Only this bracket's observed execution exposure may remain. Broker averages are not
            // price evidence and external activity is never netted against this ledger.
            return actual == signed ? result : result with {
                State = BracketProtectionState.AccountReview,
                Reasons = ["The current account position differs from this bracket's signed execution exposure. External activity or incomplete history must be reconciled."]
            };
        }
        catch (OverflowException)
        {
            return result with {
                State = BracketProtectionState.Indeterminate,
                Reasons = ["Account position quantities exceed the supported numeric range."]
            };
        }
    }

    /// <summary>
    /// Completed orders report their own final status; otherwise the latest status report wins, and
    /// the order's status is used only when no report exists.
    /// </summary>
    private static string Status(ObservedOrder order) => order.Order.Completed
        ? order.Order.Status : order.LastStatus?.Status ?? order.Order.Status;
    /// <summary>
    /// Filled, Cancelled and ApiCancelled are the only statuses treated as terminal.
    /// </summary>
    private static bool IsClosed(ObservedOrder order)
    {
        var status = Status(order);
        return status is "Filled" or "Cancelled" or "ApiCancelled";
    }
    /// <summary>
    /// An order counts as accepted only while it is not completed and is Submitted or PreSubmitted.
    /// </summary>
    private static bool Accepted(ObservedOrder order) => !order.Order.Completed
        && Status(order) is "Submitted" or "PreSubmitted";
    /// <summary>
    /// The stop must be GTC and confined to regular hours. With a draft trailing amount, it must be
    /// a TRAIL order with no percentage and a positive amount not wider than the draft's. Otherwise
    /// only an STP order qualifies, and its price must be at least as protective: for a Buy draft
    /// stopping at 95, 96 passes and 94 fails.
    /// </summary>
    private static bool SupportedStop(ObservedOrder stop, BracketDraft draft)
    {
        if (stop.Order.TimeInForce != "GTC" || stop.Order.OutsideRegularHours) return false;
        decimal maximumTrail;
        if (draft.TrailingAmount is { } draftTrail)
            maximumTrail = draftTrail;
        else if (stop.Order.OrderType == "STP" && stop.Order.StopPrice is > 0)
        {
            // LMT is not substituted for a stop-limit exit: IB does not certify its execution price rule,
            // so this monitor fails closed instead of calling it a price.
            return draft.Direction == OrderDirection.Buy
                ? stop.Order.StopPrice >= draft.StopPrice
                : stop.Order.StopPrice <= draft.StopPrice;
        }
        else return false;
        // This line is reached only when the draft trails, so an STP order here is rejected.
        return stop.Order.OrderType == "TRAIL" && stop.Order.TrailingAmount is > 0
            && stop.Order.TrailingAmount <= maximumTrail && stop.Order.TrailingPercent is null;
    }
}
