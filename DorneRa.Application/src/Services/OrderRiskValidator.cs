/*
 * Checks a proposed bracket order (an entry limit with a stop and a target) against a risk policy
 * and a snapshot of broker session, portfolio, ledger and market data. Failures are collected as
 * readable reasons instead of stopping at the first one. Evaluate runs every check and computes
 * order notional, stop risk with fees, and account gross notional after the order, then passes its
 * report through WithAccountStopRisk. EvaluateReserved reuses Evaluate for a batch, adding the
 * exposure and slots that earlier proposals in the same batch take up. TryMultiplier supplies the
 * contract multiplier that both methods use for sizing.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class OrderRiskValidator
{
    public static OrderRiskReport Evaluate(
        BracketDraft draft,
        TradingRiskPolicy policy,
        OrderRiskContext context) {
        // Every check appends here and none returns early, so the report lists all failing rules
        // together.
        var reasons = new List<string>();
        // These three figures stay null when the multiplier is unavailable or an overflow is hit
        // before they are assigned.
        decimal? notional = null;
        decimal? stopRisk = null;
        decimal? grossAfter = null;
        // Direction values outside the enum are rejected. Quantity must be a positive whole
        // number: 10.5 truncates to 10, differs from itself, and fails.
        if (!Enum.IsDefined(draft.Direction) ||
            draft.Quantity <= 0 ||
            draft.Quantity != decimal.Truncate(draft.Quantity)) {
            reasons.Add(
                "Use a positive whole number of shares/contracts; fractional routing is not configured.");
        }
        if (draft.EntryLimit <= 0 || draft.StopPrice <= 0 || draft.TargetPrice <= 0 ||
            draft.TrailingAmount is not (null or > 0)) {
            reasons.Add("All entry, protection and target prices must be positive.");
        }
        bool longTrade = draft.Direction == OrderDirection.Buy;
        // For a buy with entry 100, stop 95 and target 110 this passes, while a stop of 100 fails.
        // Sells use the mirrored rule, and an undefined direction also takes the sell branch.
        if (longTrade ? draft.StopPrice >= draft.EntryLimit || draft.TargetPrice <= draft.EntryLimit :
            draft.StopPrice <= draft.EntryLimit || draft.TargetPrice >= draft.EntryLimit) {
            reasons.Add("The stop and target must bracket the entry in the chosen direction.");
        }
        // The accepted window is (now, now + 24h]: expiry exactly at now is rejected, and exactly
        // one day ahead is accepted.
        if (draft.GoodTillUtc <= context.NowUtc ||
            draft.GoodTillUtc > context.NowUtc.AddDays(1)) {
            reasons.Add("Entry expiry must be in the next 24 hours.");
        }
        if (string.IsNullOrWhiteSpace(draft.Strategy) || draft.Strategy.Length > 80) {
            reasons.Add("Provide a strategy/reference label of at most 80 characters.");
        }
        // Each limit must be positive or non-negative as listed; MaxAccountStopRisk may be null
        // and only a non-null value has to be positive.
        if (policy.MaxOrderNotional <= 0 || policy.MaxAccountGrossNotional <= 0 ||
            policy.MaxStopRisk <= 0 || policy.MaxAccountStopRisk is (not null and <= 0) ||
            policy.MaxDailyLoss <= 0 ||
            policy.MinimumAvailableFunds < 0 || policy.MaxPositionSlots < 1 ||
            policy.MaxEntryDistancePercent <= 0 ||
            policy.EstimatedFeePerUnitPerSide < 0 ||
            policy.MaxQuoteAge <= TimeSpan.Zero || policy.MaxAccountAge <= TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(policy.Currency)) {
            reasons.Add("Risk limits and currency must be explicitly valid.");
        }

        var session = context.Session;
        var portfolio = context.Portfolio;
        var ledger = context.Ledger;
        var instrument = draft.Instrument;

        if (session.CapturePause is { } pause) reasons.Add(pause.Reason);
        // This endpoint key must equal the Connection recorded on both the portfolio and the
        // ledger, so snapshots taken over another host, port or client id are refused.
        string connection = $"{session.Host}:{session.Port}/client:{session.ClientId}";

        // ManagedAccounts is a comma list: "A1, A2" splits and trims to A1 and A2, and the account
        // must match one entry exactly.
        if (session.State is not BrokerConnectionState.Connected ||
            session.ConnectedAtUtc is null ||
            !session.ManagedAccounts
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(draft.Account)) {
            reasons.Add("The expected account is not announced by the connected broker.");
        }
        // A snapshot whose StartedAtUtc is earlier than the current connection time predates this
        // session and is refused.
        if (portfolio.State != PortfolioState.Ready ||
            !portfolio.AccountReady ||
            !portfolio.ValuesComplete ||
            !portfolio.PositionsComplete ||
            portfolio.Account != draft.Account ||
            portfolio.Connection != connection ||
            portfolio.StartedAtUtc is null ||
            portfolio.StartedAtUtc < session.ConnectedAtUtc) {
            reasons.Add("Load a complete portfolio for this account and connection.");
        }
        // The last receipt time must exist, be no older than MaxAccountAge and not lie after
        // NowUtc.
        if (portfolio.LastReceivedAtUtc is not { } portfolioAt ||
            context.NowUtc - portfolioAt > policy.MaxAccountAge ||
            portfolioAt > context.NowUtc) {
            reasons.Add("Account data is missing, stale or future-dated.");
        }
        if (ledger.State != TradingLedgerState.Ready ||
            !ledger.OpenOrdersComplete ||
            !ledger.CompletedOrdersComplete ||
            !ledger.ExecutionsComplete ||
            ledger.Account != draft.Account ||
            ledger.Connection != connection ||
            ledger.StartedAtUtc is null || ledger.StartedAtUtc < session.ConnectedAtUtc) {
            reasons.Add("Refresh the complete order/execution snapshot for this account and connection.");
        }
        // Any pending stop replacement, liquidation, cancellation or amendment on this account
        // adds its own reason in the checks that follow.
        if (ledger.Protections.Any(item =>
                item.Plan.Exposure.Parent.Plan.Draft.Account == draft.Account && item.IsPending))
            reasons.Add("A replacement stop is prepared or unresolved. Reconcile or discard it before adding an entry.");
        if (ledger.Liquidations.Any(item =>
                item.Plan.Parent.Plan.Draft.Account == draft.Account && item.IsPending))
            reasons.Add("A liquidation is prepared or unresolved for this account. Resolve or discard it before adding a new entry.");
        if (ledger.Cancellations.Any(item =>
                item.Plan.Target.Order.Account == draft.Account && item.IsPending))
            reasons.Add("A cancellation is prepared or unresolved for this account. Resolve or discard it before adding a new entry.");
        if (ledger.Amendments.Any(item =>
                item.Plan.Target.Order.Account == draft.Account && item.IsPending))
            reasons.Add("An amendment is prepared or unresolved for this account. Resolve or discard it before adding a new entry.");
        // Each recorded bracket for the account is re-evaluated live; only those whose result
        // blocks new entries add a reason with the bracket id, state and detail.
        foreach (var intent in ledger.Intents
                                   .Where(item => item.Plan.Draft.Account == draft.Account)) {
            var protection = BracketProtectionEvaluator.EvaluateLive(intent, context);
            if (protection.BlocksNewEntries)
                reasons.Add($"Bracket {intent.Id}: {protection.State}. {string.Join(" ", protection.Reasons)}");
        }
        if (instrument.ConId <= 0 ||
            instrument.SecurityType is not ("STK" or "FUT") ||
            string.IsNullOrWhiteSpace(instrument.Exchange)) {
            reasons.Add("Routing requires a resolved stock/future contract and exchange.");
        }
        if (instrument.Currency != policy.Currency) {
            reasons.Add("The contract and risk limits must use the same currency; no FX conversion is inferred.");
        }
        // The negated conjunction fails if any price is off the grid, MinTick is not positive, or
        // the trailing distance is not a MinTick multiple. MinTick > 0 is tested before the
        // modulo, so a zero tick never reaches it. With tick 0.01, a trailing distance of 0.25
        // passes and 0.255 fails.
        if (!(new[] { draft.EntryLimit, draft.StopPrice, draft.TargetPrice }
                  .All(price => ContractPriceGrid.IsAligned(instrument, price)) &&
              instrument.MinTick > 0 &&
              (draft.TrailingAmount is not { } trailingDistance ||
               trailingDistance % instrument.MinTick == 0))) {
            reasons.Add(instrument.PriceRule is null
                ? "Prices must align with the contract's known minimum tick."
                : "Prices must align with the selected exchange's IB market rule; " +
                  "trailing distance must align with the contract minimum tick.");
        }
        if (MarketSessionResolver.Resolve(instrument, context.NowUtc) !=
            MarketSessionState.Open) {
            reasons.Add("The regular market session must be known and open.");
        }
        // Market state is matched by contract id only; when none exists, market and quote are null
        // and the quote check below fails.
        var market = context.Market
            .FirstOrDefault(state => state.Instrument.ConId == instrument.ConId);
        if (market is not null &&
            (market.Instrument.Currency != instrument.Currency ||
             market.Instrument.SecurityType != instrument.SecurityType ||
             market.Instrument.Exchange != instrument.Exchange ||
             market.Instrument.MinTick != instrument.MinTick ||
             market.Instrument.Multiplier != instrument.Multiplier ||
             !ContractPriceGrid.HasSameRule(market.Instrument, instrument))) {
            reasons.Add("Contract routing/risk metadata differs from the current resolved instrument.");
        }
        var quote = market?.Quote;
        // The quote must come from a subscribed, non-stale, live feed, pass the freshness test
        // including sizes, and be not halted. The bid must be positive with ask ≥ bid, so a locked
        // book passes and a crossed one fails, and both sizes must be positive.
        if (market is not { IsSubscribed: true, IsStale: false, QuoteStatus.State:
                InstrumentFeedStateKind.Live } ||
            quote is not { FeedState: null or InstrumentFeedStateKind.Live } ||
            !QuoteFreshness.Book(quote, context.NowUtc,
                policy.MaxQuoteAge, requireSizes: true) ||
            quote.HaltState != TradingHaltState.NotHalted ||
            quote.Bid <= 0 || quote.Ask < quote.Bid ||
            quote.AskSize <= 0 || quote.BidSize <= 0) {
            reasons.Add("A fresh live bid/ask with sizes and a known non-halted status is required.");
        }
        if (quote is not null) {
            var missingQuoteComponents = QuoteFreshness.MissingBookComponents(
                quote, context.NowUtc, policy.MaxQuoteAge);
            // This names the specific book parts that are missing or out of date, on top of the
            // general quote reason.
            if (missingQuoteComponents is { Count: > 0 }) {
                reasons.Add(
                    $"Quote components unobserved, stale or future-dated: {string.Join(", ", missingQuoteComponents)}.");
            }
        }
        if (portfolio.Positions.Any(position =>
                position.Instrument.ConId == instrument.ConId && position.Quantity != 0)) {
            reasons.Add("An existing position on this contract must be managed before adding a new bracket.");
        }
        // Active orders are taken across the whole ledger, so unverified orders on any account add
        // a reason. Entry orders are counted for this account only.
        var activeOrders = AccountEntryOccupancy.ActiveOrders(ledger);
        var entryOrders = AccountEntryOccupancy.EntryOrders(ledger, draft.Account);
        if (activeOrders.Any(item => !item.ObservedInCurrentSnapshot))
            reasons.Add("Previously recorded orders remain unverified; reconcile them first.");
        if (activeOrders.Any(item => item.Order.Instrument.ConId == instrument.ConId))
            reasons.Add("Working or unverified orders already exist on this contract.");
        // Example: 5 slots with 3 open positions and 2 entry orders gives 5 ≥ 5, so the reason is
        // added; the new order needs a free slot.
        if (portfolio.Positions.Count(position => position.Quantity != 0) + entryOrders.Count >= policy.MaxPositionSlots)
            reasons.Add("The configured position/order slot limit has been reached.");
        // Short stock sales need ShortableShares at least equal to the quantity when that figure
        // is reported; otherwise the Shortable value must exceed 2.5.
        if (draft.Direction == OrderDirection.Sell &&
            instrument.SecurityType == "STK" &&
            !(quote?.ShortableShares is { } shortable
                ? shortable >= draft.Quantity
                : quote is { Shortable: > 2.5m })) {
            reasons.Add("Sufficient shortable stock has not been confirmed.");
        }
        // Returns the number of the first account value with this key and the risk currency,
        // received at or after connection time, not in the future, and within MaxAccountAge. It
        // returns null when no value qualifies.
        decimal? Value(string key) => portfolio.Values.FirstOrDefault(value =>
                value.Key == key &&
                value.Currency == policy.Currency &&
                value.ReceivedAtUtc <= context.NowUtc &&
                context.NowUtc - value.ReceivedAtUtc <= policy.MaxAccountAge &&
                session.ConnectedAtUtc is { } connected &&
                value.ReceivedAtUtc >= connected)?.Number;
        var funds = Value("AvailableFunds");
        var realized = Value("RealizedPnL");
        var unrealized = Value("UnrealizedPnL");
        if (funds is null || funds < policy.MinimumAvailableFunds) {
            reasons.Add("AvailableFunds in the selected currency is absent or below the configured floor.");
        }
        if (realized is null || unrealized is null) {
            reasons.Add("Reported realized and unrealized P&L are required in the risk currency.");
        }

        // Decimal overflow in the block below ends in the catch. Figures assigned before the
        // overflow keep their values in the report.
        try {
            // If either P&L value is null, the lifted sum is null and the comparison is false, so
            // only the earlier missing-P&L reason appears. Example: realized −300 plus unrealized
            // −250 with a 500 limit gives −550 ≤ −500, which adds the reason.
            if (realized + unrealized <= -policy.MaxDailyLoss) {
                reasons.Add("The configured loss limit has been reached.");
            }
            // Distance is taken from the ask for buys and the bid for sells, as a percent of the
            // bid. Buy limit 101, ask 100 and bid 99.5 gives about 1.005%, over a 1% limit.
            if (quote is { Bid: > 0 } &&
                Math.Abs(draft.EntryLimit - (longTrade ? quote.Ask : quote.Bid)) /
                quote.Bid * 100m > policy.MaxEntryDistancePercent) {
                reasons.Add("The entry limit is too far from the current market.");
            }
            if (!TryMultiplier(instrument, out decimal effectiveMultiplier)) {
                reasons.Add("The contract multiplier is unavailable.");
            } else {
                checked {
                    // Example: 10 units at entry 50, stop 48, multiplier 100 and fee 1.5 per side
                    // gives notional 50,000. Stop risk is 10 × (2 × 100 + 2 × 1.5) = 2,030, with
                    // fees counted for entry and exit.
                    notional = draft.Quantity * draft.EntryLimit * effectiveMultiplier;
                    stopRisk = draft.Quantity *
                               ((Math.Abs(draft.EntryLimit - draft.StopPrice) * effectiveMultiplier) +
                                2m * policy.EstimatedFeePerUnitPerSide);
                }
                if (notional > policy.MaxOrderNotional) reasons.Add("Order notional exceeds its limit.");
                if (stopRisk > policy.MaxStopRisk) reasons.Add("Stop risk plus estimated fees exceeds its limit.");
                // Gross exposure sums the absolute market values of open positions and the
                // absolute notionals of pending entry orders. An item that cannot be valued is
                // left out of the sum and adds a reason instead.
                decimal existingExposure = 0;
                foreach (var position in portfolio.Positions.Where(item => item.Quantity != 0)) {
                    var estimate = PortfolioProjection.Estimate(
                        position, context.Market, context.NowUtc);
                    if (estimate.Currency != policy.Currency ||
                        estimate.MarketValue is not { } marketValue) {
                        reasons.Add(
                            "Every existing position needs a fresh valuation in the risk currency.");
                        continue;
                    }
                    existingExposure += Math.Abs(marketValue);
                }
                foreach (var entry in entryOrders) {
                    if (entry.Order.Instrument.Currency != policy.Currency ||
                        !TryMultiplier(entry.Order.Instrument, out decimal entryMultiplier) ||
                        entry.Order.Quantity is not { } pendingQuantity ||
                        entry.Order.LimitPrice is not ({ } pendingLimit and > 0m)) {
                        reasons.Add(
                            "An existing entry order has unknown currency, sizing or limit exposure.");
                        continue;
                    }
                    existingExposure += Math.Abs(
                        pendingQuantity * pendingLimit * entryMultiplier);
                }
                // Notional is already set at this point, so the sum is the account gross after
                // this order.
                var grossAfterOrder = checked(existingExposure + notional);
                if (grossAfterOrder > policy.MaxAccountGrossNotional) reasons.Add("Account gross notional would exceed its limit.");
                grossAfter = grossAfterOrder;
            }
        }
        catch (OverflowException) {
            reasons.Add("Order/exposure values exceed the supported numeric range.");
        }

        // Distinct collapses repeated reasons, such as the per-position valuation message. An
        // empty reservation list means only this order feeds the account stop-risk figure.
        return WithAccountStopRisk(new OrderRiskReport(
            reasons.Distinct().ToArray(), notional, stopRisk, grossAfter), draft,
            policy, context, Array.Empty<BracketDraft>());
    }

    /// <summary>
    /// Evaluates one proposal as if earlier proposals in the same batch were already working: it
    /// adds their entry notional to gross exposure and counts them against position slots and
    /// against contracts already taken.
    /// </summary>
    internal static OrderRiskReport EvaluateReserved(
        BracketDraft draft, TradingRiskPolicy policy, OrderRiskContext context,
        IReadOnlyList<BracketDraft> reservations) {
        var baseReport = Evaluate(draft, policy, context);
        // With no reservations, the plain evaluation is the answer.
        if (reservations.Count == 0) return baseReport;
        var reasons = baseReport.Reasons.ToList();
        decimal reservedExposure = 0m;
        OrderRiskReport occupancy;
        try {
            // A reservation for another account, another currency, non-positive sizing or no
            // multiplier throws InvalidOperationException. Only overflow is caught below, so that
            // exception reaches the caller.
            foreach (var reservation in reservations) {
                if (reservation.Account != draft.Account ||
                    reservation.Instrument.Currency != policy.Currency ||
                    reservation.Quantity <= 0 || reservation.EntryLimit <= 0 ||
                    !TryMultiplier(reservation.Instrument, out decimal multiplier)) {
                    throw new InvalidOperationException(
                        "Invalid observed account reservation.");
                }
                reservedExposure += reservation.Quantity * reservation.EntryLimit * multiplier;
                if (reservation.Instrument.ConId == draft.Instrument.ConId) {
                    reasons.Add(
                        "An earlier admissible proposal in this batch reserves this contract.");
                }
            }
            // Evaluate runs again with the slot limit lowered by the reservation count, and only
            // its slot reason is used. Example: 5 slots and 2 reservations give a limit of 3, so 2
            // positions plus 1 entry order reaches it.
            occupancy = Evaluate(
                draft,
                policy with {
                    MaxPositionSlots =
                        policy.MaxPositionSlots - reservations.Count
                },
                context);
            // When reservations equal or exceed the slot limit, the reduced limit falls below 1,
            // so that case is caught directly.
            if (policy.MaxPositionSlots <= reservations.Count ||
                occupancy.Reasons.Contains(
                    "The configured position/order slot limit has been reached.")) {
                reasons.Add(
                    "Earlier admissible proposals in this batch consume the remaining position/order slots.");
            }
            // Without a base gross figure the result stays null; the lifted comparison below is
            // then false and adds no gross reason.
            var grossAfter = baseReport.GrossNotionalAfter is { } observed
                ? checked(observed + reservedExposure)
                : (decimal?)null;
            if (grossAfter > policy.MaxAccountGrossNotional) {
                reasons.Add(
                    "Account gross notional including earlier proposals in this batch would exceed its limit.");
            }
            return WithAccountStopRisk(baseReport with {
                Reasons = reasons.Distinct().ToArray(),
                GrossNotionalAfter = grossAfter
            }, draft, policy, context, reservations);
        } catch (OverflowException) {
            // On overflow, gross after the order is cleared rather than left partially computed.
            reasons.Add("Observed reservation exposure exceeds the supported numeric range.");
            return WithAccountStopRisk(baseReport with {
                Reasons = reasons.Distinct().ToArray(), GrossNotionalAfter = null
            }, draft, policy, context, reservations);
        }
    }

    /// <summary>
    /// When the policy has no account stop-risk budget, the report is returned unchanged. Otherwise
    /// the calculator gets this order's stop risk and the reservations, and its reasons are merged
    /// in. A budget reason is added when its total exceeds its limit.
    /// </summary>
    private static OrderRiskReport WithAccountStopRisk(
        OrderRiskReport report, BracketDraft draft, TradingRiskPolicy policy,
        OrderRiskContext context, IReadOnlyList<BracketDraft> reservations) {
        if (policy.MaxAccountStopRisk is not { } limit) return report;
        var evidence = AccountStopRiskCalculator.Evaluate(draft, policy, context,
            report.StopRisk, reservations);
        var reasons = report.Reasons.Concat(evidence.Reasons).ToList();
        if (evidence.TotalRisk is { } total && total > evidence.Limit) {
            reasons.Add("Account nominal stop risk including working entries and earlier proposals would exceed its budget.");
        }
        return report with {
            AccountStopRisk = evidence, Reasons = reasons.Distinct().ToArray()
        };
    }

    /// <summary>
    /// Stocks with a blank multiplier count as 1. Any other value must parse as an
    /// invariant-culture number above zero: "50" gives 50, while a blank futures multiplier or "0"
    /// fails.
    /// </summary>
    private static bool TryMultiplier(ResolvedInstrument instrument, out decimal multiplier) {
        if (instrument.SecurityType == "STK" && string.IsNullOrWhiteSpace(instrument.Multiplier)) {
            multiplier = 1m;
            return true;
        }
        return decimal.TryParse(instrument.Multiplier, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out multiplier) &&
               multiplier > 0;
    }
}
