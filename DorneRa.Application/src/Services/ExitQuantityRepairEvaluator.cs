/*
 * Plans quantity amendments to a bracket's exit legs so that each leg's remaining quantity matches
 * the reconciled open position; it sends nothing itself. It requires exactly three legs, a settled
 * entry and an active, unheld stop. It projects each active exit to its cumulative fill plus the
 * open quantity. It then runs the same protection evaluator on the projected ledger to confirm the
 * stop would cover the position. Finally it estimates the money at risk and returns the ordered
 * steps with both assessments.
 */
using DorneRa.Domain;
using System.Globalization;

namespace DorneRa.Application.Services;

/// <summary>Pure, side-specific adjustment. A filled cumulative quantity is fixed broker context, never a leg decrement.</summary>
public static class ExitQuantityRepairEvaluator
{
    public static ExitQuantityRepairReview Evaluate(OrderIntent parent, OrderRiskContext context)
    {
        var assessment = BracketProtectionEvaluator.EvaluateLive(parent, context);
        if (assessment.OpenQuantity is not > 0 || assessment.State is BracketProtectionState.Closed or BracketProtectionState.Indeterminate) throw new InvalidOperationException("A reconciled positive bracket exposure is required. Missing execution history is not zero exposure.");
        var open = assessment.OpenQuantity.Value; if (open != decimal.Truncate(open)) throw new InvalidOperationException("Fractional exit routing is not configured.");
        // Legs are sorted by OrderId and then read by position: offset 0 as the entry, 1 as the
        // target and 2 as the stop, so the checks below rely on that ordering.
        var legs = context.Ledger.Orders.Where(item => item.Order.OrderReference == parent.Id && item.Order.Account == parent.Plan.Draft.Account).OrderBy(item => item.Order.OrderId).ToArray();
        if (legs.Length != 3 || Status(legs[0]) is not ("Filled" or "Cancelled" or "ApiCancelled")) throw new InvalidOperationException("First cancel and reconcile any working entry remainder. Its fills could still increase exposure.");
        if (!Active(legs[2]) || !string.IsNullOrEmpty(legs[2].LastStatus.WhyHeld)) throw new InvalidOperationException("Quantity amendment requires an accepted, unheld stop. A missing or inactive stop needs a separate replacement operation.");
        if (!Active(legs[1]) && Status(legs[1]) is not ("Filled" or "Cancelled" or "ApiCancelled")) throw new InvalidOperationException("Reconcile the target status before adjusting quantities.");
        var projected = legs.ToArray(); var steps = new List<ExitQuantityRepairStep>();
        for (var offset = 1; offset <= 2; offset++)
        {
            // Inactive exits are skipped, so a filled or cancelled target keeps its original
            // projected entry.
            var leg = legs[offset]; if (!Active(leg)) continue; var status = leg.LastStatus;
            if (!leg.ObservedInCurrentSnapshot || leg.Order.Quantity is not > 0 || status.Filled is null || status.Filled < 0 || status.Remaining is not > 0
                || status.Remaining != (leg.Order.Quantity - status.Filled) || status.Filled != leg.ExecutionQuantity || status.Filled != decimal.Truncate(status.Filled.Value))
                throw new InvalidOperationException("Each active exit needs consistent positive remaining and cumulative/effective execution quantities.");
            // The new total keeps the cumulative fill fixed and sets remaining to the open
            // quantity. A target of 100 with 30 filled and open 50 becomes 80, leaving 50 working.
            var desiredTotal = status.Filled.Value + open; var repairedOrder = leg.Order with { Quantity = desiredTotal }; var current = leg.Order.Quantity!.Value;
            if (desiredTotal != current)
            {
                if (!OrderAmendmentContract.Fingerprint(leg.Order.NativeParametersFingerprint) || !OrderAmendmentContract.Fingerprint(leg.Order.NativeQuantityIndependentFingerprint) || !string.IsNullOrEmpty(leg.Order.NativeParametersIssue)) throw new InvalidOperationException("Refresh the complete native parameters of each exit needing adjustment.");
                steps.Add(new(offset, leg.Order.OrderId, leg.Order.PermanentId, status.Filled.Value, status.Remaining.Value, open, desiredTotal));
            }
            // The projection is applied even when no step is needed, so the re-evaluation sees
            // remaining equal to open on every active exit.
            projected[offset] = leg with { Order = repairedOrder, LastStatus = status with { Remaining = open } };
        }
        // Orders that Array.IndexOf finds among the legs are replaced by their projection; all
        // other ledger orders pass through unchanged.
        var repairedContext = context with { Ledger = context.Ledger with { Orders = context.Ledger.Orders.Select(item => { var index = Array.IndexOf(legs, item); return index < 0 ? item : projected[index]; }).ToArray() } };
        var repaired = BracketProtectionEvaluator.EvaluateLive(parent, repairedContext);
        if (repaired.State != BracketProtectionState.StopCovered) throw new InvalidOperationException("Quantity changes alone do not restore valid protection: " + string.Join(' ', repaired.Reasons));
        var instrument = parent.Plan.Draft.Instrument;
        if (instrument.SecurityType is not ("STK" or "FUT")) throw new InvalidOperationException("Exit repair supports resolved stocks and futures.");
        // Stocks with no multiplier use 1; every other case must parse, culture-invariantly, to a
        // positive number.
        var multiplier = instrument.SecurityType == "STK" && string.IsNullOrEmpty(instrument.Multiplier) ? 1m
            : decimal.TryParse(instrument.Multiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : throw new InvalidOperationException("Unknown contract multiplier.");
        var stop = legs[2].Order.StopPrice; var entry = legs[0].ExecutionAveragePrice;
        if (stop is not > 0 || entry is not > 0 || parent.Policy.Currency != instrument.Currency || parent.Policy.EstimatedFeePerUnitPerSide < 0) throw new InvalidOperationException("Known stop, effective entry average, risk currency and fee estimate are required.");
        // The distance is floored at zero, and a trailing amount replaces it when that amount is
        // larger.
        var directional = Math.Max(0, parent.Plan.Draft.Direction == OrderDirection.Buy ? entry.Value - stop.Value : stop.Value - entry.Value);
        if (legs[2].Order.TrailingAmount is { } trail) directional = Math.Max(directional, trail);
        // The fee counts twice per unit, once per side. Buy entry 100, stop 95, multiplier 1, fee
        // 0.01 and open 50 gives 50 × (5 + 0.02) = 251.
        var risk = open * (directional * multiplier + 2 * parent.Policy.EstimatedFeePerUnitPerSide);
        // Steps that shrink a leg's remaining come first; within each group the stop comes before
        // the target.
        var ordered = steps.OrderBy(step => step.CurrentRemaining > open ? 0 : 1).ThenBy(step => step.LegOffset == 2 ? 0 : 1).ToArray();
        return new(assessment, repaired, open, risk, ordered);
    }
    /// <summary>
    /// Completed orders report their own status; otherwise the latest status update wins, falling
    /// back to the order's status.
    /// </summary>
    private static string Status(ObservedOrder leg) => leg.Order.Completed ? leg.Order.Status : leg.LastStatus?.Status ?? leg.Order.Status;
    private static bool Active(ObservedOrder leg) => !leg.Order.Completed && leg.LastStatus is not null && Status(leg) is "Submitted" or "PreSubmitted";
}
