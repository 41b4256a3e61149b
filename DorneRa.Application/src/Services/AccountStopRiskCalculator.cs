/*
 * Computes account-wide stop risk as the sum, over outstanding brackets, of the loss from entry
 * basis to stop plus round-trip fees, and reports totals only when every position and working
 * order is accounted for. Evaluate gates on a live connected session and fresh, complete
 * snapshots, while Observe checks observed snapshots at an analysis clock. Both collect reasons
 * and delegate to EvaluateCore, which prices brackets in ordinal id order and then flags
 * unreconciled positions, unclaimed orders and invalid batch reservations.
 * EvaluateWorkingStopAmendment reuses Evaluate with zero proposed risk and reprices one component
 * at a new stop.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Reconstructs effective cumulative, fee-adjusted stop risk for all outstanding DESK brackets.</summary>
public static class AccountStopRiskCalculator
{
    /// <summary>Evaluates whether tightening one already reconciled working bracket stop remains within the account budget.</summary>
    public static AccountStopRiskAmendmentAssessment EvaluateWorkingStopAmendment(
        OrderIntent parent, decimal proposedStop, OrderRiskContext context)
    {
        // Proposed risk is zero, so the current total reflects existing brackets only, while the
        // parent's draft still drives the account and currency checks.
        var current = Evaluate(parent.Plan.Draft, parent.Policy, context, 0);
        // Incomplete evidence is passed through with its reasons, and no amended component or
        // total is produced.
        if (!current.Complete)
            return new(current, null, null, current.Reasons);

        // Only a fully entered component qualifies. A nonzero PendingQuantity marks a bracket
        // still awaiting entry, and contract id, stable key and direction must still match the
        // draft.
        var existing = current.Components.SingleOrDefault(c => c.IntentId == parent.Id);
        var draft = parent.Plan.Draft;
        if (proposedStop <= 0 || existing is null || existing.OpenQuantity <= 0 || existing.PendingQuantity != 0
            || existing.ConId != draft.Instrument.ConId || existing.InstrumentKey != draft.Instrument.StableKey || existing.Direction != draft.Direction)
        {
            return new(current, null, null,
                ["The amended bracket needs one uniquely reconciled open stop-risk component and a positive proposed stop."]);
        }

        try
        {
            // Quantity, basis, multiplier and fee are kept, so only the stop distance changes the
            // component risk.
            var amended = existing with
            {
                StopPrice = proposedStop,
                Risk = NominalRisk(existing.Direction, existing.OpenQuantity, existing.EntryPriceBasis, proposedStop, existing.Multiplier, existing.FeePerUnitPerSide)
            };
            // The old component risk is swapped for the new one, and other brackets are left as
            // they are; for example, total 900, existing 300 and amended 200 give 800.
            var total = current.TotalRisk!.Value - existing.Risk + amended.Risk;
            // Exceeding the limit is reported only when the amendment raises risk. With limit 500,
            // a total of 800 whose amended risk drops from 300 to 200 yields no reason, so
            // tightening is allowed while over budget.
            string[] reasons = total > current.Limit && amended.Risk > existing.Risk
                ? [FormattableString.Invariant($"Amended account stop risk {total} {current.Currency} exceeds the reviewed account budget {current.Limit} and increases current risk {current.TotalRisk}.")]
                : [];
            return new(current, amended, total, reasons);
        }
        catch (OverflowException)
        {
            // Raised by the decimal arithmetic in NominalRisk or in the total.
            return new(current, null, null, ["Amended account stop risk is outside the supported numeric range."]);
        }
    }

    public static AccountStopRiskEvidence Evaluate(
        BracketDraft proposed,
        TradingRiskPolicy policy,
        OrderRiskContext context,
        decimal? proposedRisk,
        IReadOnlyList<BracketDraft>? reservations = null)
    {
        // A missing budget throws, whereas the other invalid inputs below return evidence with no
        // totals.
        if (policy.MaxAccountStopRisk is not { } limit) throw new ArgumentException("An explicit account stop-risk budget is required.");
        var reservedDrafts = reservations?.ToArray() ?? [];
        var reasons = new List<string>();
        var ledger = context.Ledger;
        var portfolio = context.Portfolio;
        var session = context.Session;
        var now = context.NowUtc;
        // The pattern `is not >= 0m` rejects both a null and a negative proposed risk.
        if (limit <= 0 || policy.EstimatedFeePerUnitPerSide < 0
            || proposedRisk is not >= 0m || string.IsNullOrWhiteSpace(policy.Currency) || proposed.Instrument.Currency != policy.Currency)
        {
            return new(policy.Currency, limit, policy.EstimatedFeePerUnitPerSide, null, null, proposedRisk, null,
                [], reservedDrafts, ["Account stop-risk limits, fees, currency and proposed risk must be valid."]);
        }
        // Session, portfolio and ledger must share the account and connection, be ready and
        // complete, have started after the connection time and not after now, and have received
        // data within MaxAccountAge. A failure only adds a reason, so components are still listed.
        if (session.State != BrokerConnectionState.Connected || session.ConnectedAtUtc is null
            || portfolio.Account != proposed.Account || ledger.Account != proposed.Account || portfolio.Connection != BrokerConnectionIdentity.From(session).Key
            || ledger.Connection != portfolio.Connection || portfolio.State != PortfolioState.Ready || !portfolio.AccountReady
            || !portfolio.PositionsComplete || !portfolio.ValuesComplete || ledger.State != TradingLedgerState.Ready
            || !ledger.OpenOrdersComplete || !ledger.CompletedOrdersComplete || !ledger.ExecutionsComplete
            || portfolio.StartedAtUtc is null || portfolio.StartedAtUtc < session.ConnectedAtUtc || portfolio.StartedAtUtc > now
            || ledger.StartedAtUtc is null || ledger.StartedAtUtc < session.ConnectedAtUtc || ledger.StartedAtUtc > now
            || ledger.LastReceivedAtUtc is not { } ledgerAt || ledgerAt > now || now - ledgerAt > policy.MaxAccountAge
            || portfolio.LastReceivedAtUtc is not { } portfolioAt || portfolioAt > now || now - portfolioAt > policy.MaxAccountAge)
        {
            reasons.Add("The account stop-risk budget needs complete current account and order snapshots.");
        }
        return EvaluateCore(proposed.Account, policy, portfolio, ledger, proposedRisk, reservedDrafts, reasons,
            intent => BracketProtectionEvaluator.EvaluateLive(intent, context));
    }

    /// <summary>Observes exposure already at risk without applying the pre-submit connection gate or new proposal budget.</summary>
    public static AccountStopRiskEvidence Observe(
        string account, TradingRiskPolicy policy, PortfolioSnapshot portfolio, TradingLedgerSnapshot ledger, DateTimeOffset now)
    {
        // Unlike Evaluate, an invalid policy throws here; proposed risk is zero and there are no
        // reservations.
        if (policy.MaxAccountStopRisk is not > 0 || policy.EstimatedFeePerUnitPerSide < 0 || string.IsNullOrWhiteSpace(policy.Currency))
            throw new ArgumentException("Choose a positive analysis budget, a currency and nonnegative estimated fees.");
        var reasons = new List<string>();
        if (!ObservedAccountSnapshots.Complete(account, portfolio, ledger, now, policy.MaxAccountAge))
            reasons.Add("The observed stop-risk budget needs complete matching account and order snapshots at the analysis clock.");
        return EvaluateCore(account, policy, portfolio, ledger, 0, Array.Empty<BracketDraft>(), reasons,
            intent => BracketProtectionEvaluator.EvaluateObserved(intent, portfolio, ledger, now, policy.MaxAccountAge));
    }

    private static AccountStopRiskEvidence EvaluateCore(
        string account,
        TradingRiskPolicy policy,
        PortfolioSnapshot portfolio,
        TradingLedgerSnapshot ledger,
        decimal? proposedRisk,
        IReadOnlyList<BracketDraft> reservedDrafts,
        List<string> reasons,
        Func<OrderIntent, BracketProtectionAssessment> assess)
    {
        // Non-null because both callers reject a missing budget first.
        var limit = policy.MaxAccountStopRisk!.Value;
        var components = new List<AccountStopRiskComponent>();
        decimal existingRisk = 0;
        decimal reservedRisk = 0;
        // Client and order id pairs attributed to some bracket; any non-terminal ledger order
        // missing from this set is reported later.
        var claimed = new HashSet<(int ClientId, int OrderId)>();
        // Contract ids already taken by a bracket; a second bracket on the same contract is
        // ambiguous and skipped.
        var positionContracts = new HashSet<int>();
        try
        {
            // Ordinal ordering keeps the component and reason order deterministic.
            foreach (var intent in ledger.Intents.Where(i => i.Plan.Draft.Account == account).OrderBy(i => i.Id, StringComparer.Ordinal))
            {
                var assessment = assess(intent);
                // Untransmitted or closed brackets contribute no risk and claim none of their
                // orders.
                if (assessment.State is BracketProtectionState.NotTransmitted or BracketProtectionState.Closed)
                    continue;
                // An assessment that blocks new entries, or one with no open quantity, makes this
                // bracket's risk unknown.
                var quantity = !assessment.BlocksNewEntries ? assessment.OpenQuantity : null;
                if (quantity is null)
                {
                    reasons.Add($"Stop risk for bracket {intent.Id} is unknown: {assessment.State}.");
                    continue;
                }
                var draft = intent.Plan.Draft;
                if (!positionContracts.Add(draft.Instrument.ConId))
                {
                    reasons.Add("Several outstanding brackets claim the same account contract; stop risk cannot be attributed uniquely.");
                    continue;
                }
                var orders = ledger.Orders.Where(o => o.Order.Account == account && o.Order.OrderReference == intent.Id).ToArray();
                // Single throws InvalidOperationException when the entry order is missing or
                // duplicated; the catch below then marks all evidence incomplete.
                var entry = orders.Single(o => o.Order.OrderId == intent.Plan.Reservation.FirstOrderId);
                var protection = ProtectionEvidence.Orders(intent, ledger);
                var liquidation = LiquidationEvidence.Orders(intent, ledger);
                foreach (var order in orders.Concat(protection).Concat(liquidation)) claimed.Add((order.Order.ClientId, order.Order.OrderId));
                // Exactly one non-terminal STP or TRAIL order must exist among the bracket and
                // protection orders.
                var stopOrders = orders.Concat(protection).Where(o => !Terminal(o) && o.Order.OrderType is "STP" or "TRAIL").ToArray();
                decimal basis, stop;
                // Also rejects the bracket when any nonzero position on the same contract id
                // differs in security type, currency or multiplier.
                if (stopOrders.Length != 1 || stopOrders[0].Order.StopPrice is not > 0 || draft.Instrument.Currency != policy.Currency
                    || !TryMultiplier(draft.Instrument, out var multiplier)
                    || portfolio.Positions.Any(p => p.Instrument.ConId == draft.Instrument.ConId && p.Quantity != 0 && !SameRiskContract(p.Instrument, draft.Instrument)))
                {
                    reasons.Add($"Bracket {intent.Id} lacks one absolute observed stop and consistent risk-currency contract metadata.");
                    continue;
                }
                stop = stopOrders[0].Order.StopPrice!.Value;
                // A bracket awaiting entry is valued on its remaining entry quantity at the entry
                // limit price, since it has no executions yet.
                if (assessment.State == BracketProtectionState.AwaitingEntry)
                {
                    // A missing remaining quantity or limit price makes `.Value` throw
                    // InvalidOperationException, which is caught below.
                    quantity = entry.LastStatus!.Remaining!.Value;
                    basis = entry.Order.LimitPrice!.Value;
                }
                else
                {
                    quantity = assessment.OpenQuantity!.Value;
                    // Only non-superseded executions of the entry order, matched by permanent id,
                    // count.
                    var prices = ledger.Executions.Where(e => !e.Superseded && e.Execution.PermanentId == entry.Order.PermanentId).Select(e => e.Execution).ToArray();
                    // Fills must exactly account for the entry's executed quantity, so a partly
                    // reported fill set is rejected.
                    if (prices.Length == 0 || prices.Any(e => e.Price <= 0 || e.Quantity <= 0) || prices.Sum(e => e.Quantity) != entry.ExecutionQuantity)
                    {
                        reasons.Add($"Bracket {intent.Id} has incomplete effective entry prices or quantities.");
                        continue;
                    }
                    // The worst fill is used: the highest price for a buy and the lowest for a
                    // sell. Buy fills at 100 and 101 with a stop of 95 give a basis of 101 and a
                    // distance of 6.
                    basis = draft.Direction == OrderDirection.Buy ? prices.Max(e => e.Price) : prices.Min(e => e.Price);
                }
                var risk = NominalRisk(draft.Direction, quantity.Value, basis, stop, multiplier, policy.EstimatedFeePerUnitPerSide);
                existingRisk += risk;
                // PendingQuantity carries the remaining entry quantity for a bracket awaiting
                // entry and 0 otherwise; the amendment check depends on this.
                components.Add(new(intent.Id, draft.Instrument.ConId, draft.Instrument.StableKey, draft.Direction, assessment.OpenQuantity!.Value,
                    assessment.State == BracketProtectionState.AwaitingEntry ? quantity.Value : 0, basis, stop, multiplier, policy.EstimatedFeePerUnitPerSide, risk));
            }

            // Every nonzero position must lie on a contract taken by some bracket.
            foreach (var position in portfolio.Positions.Where(p => p.Quantity != 0))
            {
                if (!positionContracts.Contains(position.Instrument.ConId))
                    reasons.Add($"Account position {position.Instrument.StableKey} has no uniquely reconciled bracket stop-risk evidence.");
            }
            // Checks all non-terminal ledger orders, whichever account they belong to.
            foreach (var order in ledger.Orders.Where(o => !Terminal(o)))
            {
                if (!claimed.Contains((order.Order.ClientId, order.Order.OrderId)))
                    reasons.Add($"Working order {order.Order.ClientId}/{order.Order.OrderId} has no verified bracket stop-risk reservation.");
            }
            // Batch proposals are valued for their full quantity from entry limit to stop.
            foreach (var draft in reservedDrafts)
            {
                if (draft.Account != account || draft.Instrument.Currency != policy.Currency || draft.Quantity <= 0
                    || draft.EntryLimit <= 0 || draft.StopPrice <= 0 || !Enum.IsDefined(draft.Direction)
                    || !TryMultiplier(draft.Instrument, out var reservedMultiplier))
                {
                    reasons.Add("A proposal in this batch has unknown account stop-risk exposure.");
                    continue;
                }
                reservedRisk += NominalRisk(draft.Direction, draft.Quantity, draft.EntryLimit, draft.StopPrice, reservedMultiplier, policy.EstimatedFeePerUnitPerSide);
            }

            // Any reason blanks all totals; Distinct removes repeated messages such as the
            // shared-contract one.
            return new(policy.Currency, limit, policy.EstimatedFeePerUnitPerSide,
                reasons.Count == 0 ? existingRisk : null, reasons.Count == 0 ? reservedRisk : null, proposedRisk,
                reasons.Count == 0 ? existingRisk + reservedRisk + proposedRisk : null, components, reservedDrafts, reasons.Distinct().ToArray());
        }
        catch (Exception exception) when (exception is OverflowException or InvalidOperationException)
        {
            // Components gathered before the failure are still returned for inspection.
            reasons.Add("Account stop-risk evidence is incomplete, ambiguous or outside the supported numeric range.");
            return new(policy.Currency, limit, policy.EstimatedFeePerUnitPerSide, null, null, proposedRisk, null, components, reservedDrafts, reasons.Distinct().ToArray());
        }
    }

    /// <summary>
    /// The latest status is used when present, falling back to the order's own status.
    /// </summary>
    private static bool Terminal(ObservedOrder order) => order.Order.Completed || TradingLedger.Terminal(order.LastStatus?.Status ?? order.Order.Status);

    /// <summary>
    /// Risk per unit is the adverse distance times multiplier plus a fee for entry and exit. Buy 10
    /// at 101, stop 95, multiplier 1, fee 0.5 gives 10*(6+1)=70. A stop on the favorable side
    /// clamps the distance to 0 but still counts the fees.
    /// </summary>
    private static decimal NominalRisk(OrderDirection direction, decimal quantity, decimal basis, decimal stop, decimal multiplier, decimal fee) =>
        quantity * (Math.Max(0, direction == OrderDirection.Buy ? basis - stop : stop - basis) * multiplier + 2m * fee);

    /// <summary>
    /// Both multipliers must parse, so an unparsable one never counts as a match.
    /// </summary>
    private static bool SameRiskContract(ResolvedInstrument a, ResolvedInstrument b) =>
        a.ConId == b.ConId && a.SecurityType == b.SecurityType && a.Currency == b.Currency
        && TryMultiplier(a, out var multiplierA) && TryMultiplier(b, out var multiplierB) && multiplierA == multiplierB;

    private static bool TryMultiplier(ResolvedInstrument instrument, out decimal multiplier)
    {
        // A stock with a blank multiplier counts as 1; any other multiplier must parse as a
        // positive invariant-culture decimal, including exponent forms.
        if (instrument.SecurityType == "STK" && string.IsNullOrWhiteSpace(instrument.Multiplier)) { multiplier = 1; return true; }
        return decimal.TryParse(instrument.Multiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier) && multiplier > 0;
    }
}
