using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Preparing an amendment: the account review of the change, the broker's native review of the
/// resulting parameters, and the checks that a later review reproduces the prepared one.
/// </summary>
public sealed partial class OrderCommandService
{
    /// <summary>
    /// Reviews and records one prepared amendment. Without a change, the next step of the exit
    /// quantity repair is prepared; with a protection id, a leg of that replacement protection.
    /// </summary>
    private async Task<OrderAmendmentIntent> PrepareAmendmentSelectionAsync(string parentIntentId, int? legOffset,
        OrderAmendmentChange? change, bool acknowledged, CancellationToken token, string? protectionId = null)
    {
        await EnterCommandAsync(token);
        try
        {
            RequireAmendmentStore();
            OrderProtectionIntent? replacement = protectionId is null ? null : await Protection(protectionId, token);
            OrderIntent parent = await Get(replacement?.Plan.Exposure.Parent.Id ?? parentIntentId, token);
            string id = NewId("IBA-");
            OrderRiskContext snapshot = await AmendmentContext(null, token);
            if (change is null)
            {
                // The repair changes one exit at a time, reductions first, so each step is reviewed alone.
                ExitQuantityRepairStep step = ExitQuantityRepairEvaluator.Evaluate(parent, snapshot).Steps.FirstOrDefault()
                    ?? throw new InvalidOperationException("The exit quantities already match the open exposure. No command was sent.");
                legOffset = step.LegOffset;
                change = new OrderAmendmentChange(TotalQuantity: step.DesiredTotal);
            }
            int offset = legOffset ?? throw new InvalidOperationException("Select the leg to amend.");
            OrderAmendmentPlan plan = await ReviewAmendmentWithEvidenceAsync(parent, replacement, offset, change, acknowledged,
                snapshot, id, OrderAmendmentRiskStage.Preparation, null, token);
            // The broker's own review gives the native parameters the amendment must produce.
            if (replacement?.Plan.OcaTarget is not null)
            {
                OrderAmendmentNativeReview native = await orders.ReviewAmendmentWithQuantityEvidenceAsync(plan, token);
                plan = plan with { ExpectedNativeFingerprint = native.Fingerprint, ExpectedNativeQuantityIndependentFingerprint = native.QuantityIndependentFingerprint };
            }
            else plan = plan with { ExpectedNativeFingerprint = await orders.ReviewAmendmentAsync(plan, token) };
            // The native review took time; the account must still give the same review.
            await ReviewAmendmentWithEvidenceAsync(parent, replacement, offset, change, acknowledged,
                await AmendmentContext(null, token), id, OrderAmendmentRiskStage.AfterNativeReview, plan, token);
            DateTimeOffset now = _time.GetUtcNow();
            var intent = new OrderAmendmentIntent
            {
                Id = id, Plan = plan, State = OrderAmendmentState.Prepared, CreatedAtUtc = now, UpdatedAtUtc = now,
                Message = "Amendment prepared. No amendment was sent."
            };
            OrderAmendmentContract.Validate(intent);
            await Amendments.CreateAsync(intent, token);
            return intent;
        }
        finally { _gate.Release(); }
    }

    private void RequireAmendmentStore()
    {
        if (amendments is null) throw new InvalidOperationException("Amendment storage is not configured. No command was sent.");
    }

    /// <summary>
    /// Reviews a price change of one leg of a replacement protection: its stop, or with targetLeg
    /// the OCA target. The exposure history is the bracket's legs, protections and exits.
    /// </summary>
    private static OrderAmendmentPlan ReviewProtectionAmendment(OrderIntent parent, OrderProtectionIntent replacement,
        OrderAmendmentChange change, bool acknowledged, OrderRiskContext snapshot, bool targetLeg,
        OrderAmendmentRiskTrace? trace = null)
    {
        OrderCancellationPlan baseline = ReviewProtectionCancellation(parent, replacement, acknowledged, snapshot, targetLeg);
        TradingLedgerSnapshot ledger = snapshot.Ledger;
        BracketDraft draft = parent.Plan.Draft;
        OrderLiquidationPlan exposure = replacement.Plan.Exposure;
        ObservedOrder[] bracket = ExposureOrders(parent, ledger);
        ObservedOrder[] others = [.. ledger.Orders.Where(item => item.ObservedInCurrentSnapshot && item.Order.Account == draft.Account
            && item.Order.Instrument.ConId == draft.Instrument.ConId && !bracket.Contains(item))];
        ObservedOrder entry = bracket.SingleOrDefault(item => item.Order.OrderReference == parent.Id
            && item.Order.OrderId == parent.Plan.Reservation.FirstOrderId)
            ?? throw new InvalidOperationException("Missing original entry evidence.");
        decimal open = entry.ExecutionQuantity - bracket.Where(item => item != entry).Sum(item => item.ExecutionQuantity);
        // For the target leg the risk is set by the pair's working stop.
        ObservedOrder stopLeg = targetLeg
            ? bracket.SingleOrDefault(item => item.Order.OrderReference == replacement.Id && item.Order.OrderId == exposure.Reservation.FirstOrderId)
                ?? throw new InvalidOperationException("The replacement stop of this OCA pair is not observed.")
            : baseline.Target;
        decimal stop = (targetLeg ? stopLeg.Order.StopPrice : change.StopPrice ?? stopLeg.Order.StopPrice)
            ?? throw new InvalidOperationException("The replacement stop price is unknown.");
        decimal? trailing = targetLeg ? stopLeg.Order.TrailingAmount : change.TrailingAmount ?? stopLeg.Order.TrailingAmount;
        decimal risk = OrderProtectionContract.NominalRisk(exposure with { OpenQuantity = open, PriorOrders = bracket }, stop, trailing);
        if (risk > parent.Policy.MaxStopRisk)
            throw new InvalidOperationException("Stop risk plus estimated fees exceeds the bracket's mandate.");
        OrderAmendmentRiskValidator.RequireAccountBudget(parent, stop, snapshot, trace);
        // Each accepted amendment of this replacement raises its revision by one.
        int revision = ledger.Amendments.Where(item => item.Plan.ReplacementStop?.Id == replacement.Id)
            .Select(item => item.Plan.ReplacementRevision).DefaultIfEmpty(0).Max() + 1;
        var plan = new OrderAmendmentPlan(baseline.ParentIntentId, baseline.Connection, baseline.TradingGeneration,
            baseline.Target, baseline.AccountPosition, baseline.Protection, acknowledged, baseline.ReviewedAtUtc, change,
            bracket, risk, "") { ReplacementStop = replacement, ReplacementRevision = revision, OtherOrders = others };
        OrderAmendmentContract.ValidateReplacementReview(plan);
        return plan;
    }

    /// <summary>
    /// A later review must reproduce the prepared one in every serialized field except its review
    /// time and the native fingerprints, which come from the broker's review.
    /// </summary>
    private static void RequireSameAmendmentReview(OrderAmendmentPlan fresh, OrderAmendmentPlan expected)
    {
        OrderAmendmentPlan comparable = fresh with
        {
            ReviewedAtUtc = expected.ReviewedAtUtc, ExpectedNativeFingerprint = expected.ExpectedNativeFingerprint,
            ExpectedNativeQuantityIndependentFingerprint = expected.ExpectedNativeQuantityIndependentFingerprint
        };
        if (JsonSerializer.Serialize(comparable) != JsonSerializer.Serialize(expected))
            throw new InvalidOperationException("The account, order or risk evidence changed since this amendment was prepared. Discard it and review again. No command was sent.");
    }

    /// <summary>
    /// An observed protection amendment must leave the replacement's recorded protection
    /// consistent with the fresh snapshot, counting this amendment as observed.
    /// </summary>
    private static void RequireProtectionAmendmentResult(OrderAmendmentIntent intent, ObservedOrder source,
        OrderRiskContext snapshot)
    {
        if (OrderLiquidationContract.Terminal(source)) return;
        OrderProtectionIntent replacement = intent.Plan.ReplacementStop!;
        TradingLedgerSnapshot ledger = snapshot.Ledger with
        {
            Amendments = [.. snapshot.Ledger.Amendments.Where(item => item.Id != intent.Id),
                intent with { State = OrderAmendmentState.ObservedRequestedParameters }]
        };
        try { ProtectionEvidence.Orders(replacement.Plan.Exposure.Parent, ledger); }
        catch (InvalidOperationException exception)
        {
            throw new InvalidOperationException("The amended replacement protection does not match its recorded parameters: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// The check in its persisted form, so that evaluating the journaled check gives the report
    /// that was evaluated here.
    /// </summary>
    private static OrderAmendmentRiskCheck Normalize(OrderAmendmentRiskCheck check)
        => JsonSerializer.Deserialize<OrderAmendmentRiskCheck>(JsonSerializer.Serialize(check))
            ?? throw new InvalidDataException("The amendment risk check could not be recorded.");

    /// <summary>
    /// Evaluates a risk check from its recorded inputs alone: the review of the change under the
    /// parent's mandate and account budget and, when given, the review it must reproduce. A refused
    /// review returns its reason and no plan.
    /// </summary>
    internal static (OrderAmendmentPlan Plan, OrderAmendmentRiskReport Report) EvaluateAmendmentRiskCheck(OrderAmendmentRiskCheck check)
    {
        var trace = new OrderAmendmentRiskTrace();
        try
        {
            OrderAmendmentPlan plan = check.ReplacementStop is null
                ? ReviewAmendment(check.Parent, check.LegOffset, check.Change, check.LinkedRiskAcknowledged, check.Context, trace)
                : ReviewProtectionAmendment(check.Parent, check.ReplacementStop, check.Change, check.LinkedRiskAcknowledged,
                    check.Context, check.LegOffset == 1, trace);
            if (check.ExpectedReview is { } expected) RequireSameAmendmentReview(plan, expected);
            return (plan, new OrderAmendmentRiskReport { Allowed = true, StopRiskBudget = trace.StopRiskBudget });
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or OverflowException)
        {
            return (null!, new OrderAmendmentRiskReport { Allowed = false, Reasons = [exception.Message], StopRiskBudget = trace.StopRiskBudget });
        }
    }
}
