using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>What an amendment risk review computed on its way, for the report that records it.</summary>
public sealed class OrderAmendmentRiskTrace
{
    public AccountStopRiskAmendmentAssessment? StopRiskBudget { get; set; }
}

/// <summary>
/// Risk review of a change to one leg of a bracket under the bracket's own mandate: the stop is
/// never looser than drafted, the target stays beyond the entry, a quantity change is only the
/// repair's total, and a price change keeps the stop risk within the mandate and the account budget.
/// </summary>
public static class OrderAmendmentRiskValidator
{
    /// <summary>Returns the bracket's nominal stop risk after the change, or throws with the reason.</summary>
    public static decimal Validate(OrderIntent parent, int legOffset, OrderAmendmentChange change,
        OrderRiskContext snapshot, OrderAmendmentRiskTrace? trace = null)
    {
        BracketDraft draft = parent.Plan.Draft;
        ObservedOrder[] legs = [.. snapshot.Ledger.Orders.Where(item => item.Order.OrderReference == parent.Id
            && item.Order.Account == draft.Account).OrderBy(item => item.Order.OrderId)];
        if (legs.Length != 3 || legOffset is < 0 or > 2)
            throw new InvalidOperationException("All three exact bracket legs are required to review an amendment.");
        BrokerOrder target = legs[legOffset].Order;
        OrderAmendmentContract.ValidateChange(target, change);
        decimal risk;
        if (change.TotalQuantity is { } total)
        {
            ExitQuantityRepairReview repair = ExitQuantityRepairEvaluator.Evaluate(parent, snapshot);
            if (!repair.Steps.Any(step => step.LegOffset == legOffset && step.DesiredTotal == total))
                throw new InvalidOperationException("An exit quantity may only be set to the repair's total for that exit.");
            risk = repair.NominalStopRisk;
        }
        else
        {
            risk = PriceRisk(parent, legs, legOffset, change, snapshot);
            RequireAccountBudget(parent, change.StopPrice ?? legs[2].Order.StopPrice ?? 0m, snapshot, trace);
        }
        return risk;
    }

    /// <summary>
    /// With an account stop-risk budget, the stop of this bracket may only move where the
    /// account's total stays within it, or where it lowers this bracket's risk.
    /// </summary>
    internal static void RequireAccountBudget(OrderIntent parent, decimal stop, OrderRiskContext snapshot,
        OrderAmendmentRiskTrace? trace)
    {
        if (parent.Policy.MaxAccountStopRisk is null) return;
        AccountStopRiskAmendmentAssessment budget = AccountStopRiskCalculator.EvaluateWorkingStopAmendment(parent, stop, snapshot);
        if (trace is not null) trace.StopRiskBudget = budget;
        if (!budget.Allowed)
            throw new InvalidOperationException(budget.Reasons.Count > 0 ? string.Join(" ", budget.Reasons)
                : "The account stop-risk budget cannot be verified.");
    }

    private static decimal PriceRisk(OrderIntent parent, ObservedOrder[] legs, int legOffset, OrderAmendmentChange change,
        OrderRiskContext snapshot)
    {
        BracketDraft draft = parent.Plan.Draft;
        bool buy = draft.Direction == OrderDirection.Buy;
        ObservedOrder entry = legs[0];
        decimal entryPrice = legOffset == 0
            ? change.LimitPrice ?? entry.Order.LimitPrice ?? 0m
            : entry.ExecutionAveragePrice ?? entry.Order.LimitPrice ?? draft.EntryLimit;
        decimal? limit = legOffset == 1 ? change.LimitPrice ?? legs[1].Order.LimitPrice : legs[1].Order.LimitPrice;
        decimal? stop = legOffset == 2 ? change.StopPrice ?? legs[2].Order.StopPrice : legs[2].Order.StopPrice;
        decimal? trailing = legOffset == 2 ? change.TrailingAmount ?? legs[2].Order.TrailingAmount : legs[2].Order.TrailingAmount;
        if (entryPrice <= 0m || limit is not > 0m || stop is not > 0m
            || new[] { entryPrice, limit.Value, stop.Value }.Any(price => !ContractPriceGrid.IsAligned(draft.Instrument, price)))
            throw new InvalidOperationException("Entry, target and stop prices must be known, positive and on the contract's price grid.");
        // The stop may tighten but never loosen past the drafted stop; the target stays beyond the
        // entry, and a changed entry stays between stop and target.
        if (buy ? stop < draft.StopPrice || limit <= entryPrice || legOffset == 0 && stop >= entryPrice
                : stop > draft.StopPrice || limit >= entryPrice || legOffset == 0 && stop <= entryPrice)
            throw new InvalidOperationException("The change moves the stop past the drafted stop, or the target or entry across the bracket.");
        if (draft.TrailingAmount is { } drafted
                ? trailing is not > 0m || trailing > drafted || trailing % draft.Instrument.MinTick != 0m
                : trailing is not null)
            throw new InvalidOperationException("A trailing distance must stay positive, on the tick grid and no wider than drafted.");
        decimal multiplier = string.IsNullOrWhiteSpace(draft.Instrument.Multiplier) && draft.Instrument.SecurityType == "STK" ? 1m
            : decimal.TryParse(draft.Instrument.Multiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
                ? parsed : throw new InvalidOperationException("Unknown contract multiplier.");
        // Exposure is what the executions explain plus what a working entry can still add.
        decimal open = Math.Max(0m, BracketProtectionEvaluator.EvaluateLive(parent, snapshot).OpenQuantity ?? 0m);
        decimal pending = OrderLiquidationContract.Terminal(entry) ? 0m : entry.LastStatus?.Remaining ?? 0m;
        decimal directional = Math.Max(0m, buy ? entryPrice - stop.Value : stop.Value - entryPrice);
        if (trailing is { } trail) directional = Math.Max(directional, trail);
        decimal risk = checked((open + pending) * (directional * multiplier + 2m * parent.Policy.EstimatedFeePerUnitPerSide));
        if (risk > parent.Policy.MaxStopRisk)
            throw new InvalidOperationException("Stop risk plus estimated fees after the change exceeds the bracket's mandate.");
        return risk;
    }
}
