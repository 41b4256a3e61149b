/*
 * Validates an order-amendment intent by reusing the cancellation contract, then checking the
 * requested change against observed broker evidence. Validate maps the amendment onto a
 * cancellation intent via Baseline, runs that validation, and checks the change shape with
 * ValidateChange. It then branches into quantity repair, a restored OCA exit leg, an accepted
 * replacement stop, or a plain bracket. Replacement stops go through ValidateReplacementReview,
 * which re-derives open exposure from fills and rechecks the original risk mandate. Every
 * rejection is an InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;

namespace DorneRa.Domain;

public static partial class OrderAmendmentContract
{
    /// <summary>
    /// Projects an amendment plan onto the cancellation plan shape so cancellation ownership and
    /// validation rules also govern amendments; the replacement stop is carried over so ownership
    /// checks can see it.
    /// </summary>
    public static OrderCancellationPlan Baseline(
        OrderAmendmentPlan plan) => new(
            plan.ParentIntentId,
            plan.Connection,
            plan.TradingGeneration,
            plan.Target,
            plan.AccountPosition,
            plan.Protection,
            plan.LinkedOrderRiskAcknowledged,
            plan.ReviewedAtUtc)
    { ReplacementStop = plan.ReplacementStop };

    /// <summary>
    /// Accepts only the ten-character prefix followed by exactly 64 uppercase hexadecimal
    /// characters, 74 in total, so lowercase hex, null or any other length fails. IndexOfAnyExcept
    /// returns -1 only when every remaining character is in the allowed set.
    /// </summary>
    public static bool Fingerprint(string? value) => value is not null
        && value.Length == 10 + 64
        && value.StartsWith("native-v1:", StringComparison.Ordinal)
        && value.AsSpan(10).IndexOfAnyExcept("0123456789ABCDEF") < 0;

    /// <summary>
    /// Accepts two exclusive shapes: a quantity-only repair, or one or more price fields that fit
    /// the order type. A null change skips the first branch and is rejected by the second.
    /// </summary>
    public static void ValidateChange(BrokerOrder order, OrderAmendmentChange change)
    {
        if (change?.TotalQuantity is not null)
        {
            decimal quantity = change.TotalQuantity.GetValueOrDefault();
            // Quantity repair applies only to child orders (ParentId above zero) and must name a
            // new whole number. For example, 3.5 truncates to 3 and is rejected, and 40 against an
            // order already at 40 is rejected.
            if (change.LimitPrice is not null || change.StopPrice is not null ||
                change.TrailingAmount is not null || order.ParentId <= 0 ||
                order.OrderType is not ("LMT" or "STP" or "TRAIL") || quantity <= 0m ||
                quantity != decimal.Truncate(quantity) || quantity == order.Quantity)
                throw new InvalidDataException("Quantity repair changes only the positive whole total quantity of an existing exit.");
            return;
        }
        // Comparing with the all-null record rejects an empty change. A limit fits only LMT, a
        // stop only STP or TRAIL, and a trailing amount only a TRAIL without a trailing percent.
        // At least one supplied field must differ, so moving a limit from 10 to 10 fails.
        if (change is null || change == new OrderAmendmentChange(null, null, null, null) ||
            change.LimitPrice is <= 0m || change.StopPrice is <= 0m ||
            change.TrailingAmount is <= 0m ||
            (change.LimitPrice is not null && order.OrderType != "LMT") ||
            (change.StopPrice is not null && order.OrderType is not ("STP" or "TRAIL")) ||
            (change.TrailingAmount is not null && (order.OrderType != "TRAIL" ||
                order.TrailingPercent is not null)) ||
            !((change.LimitPrice is not null && change.LimitPrice != order.LimitPrice) ||
                (change.StopPrice is not null && change.StopPrice != order.StopPrice) ||
                (change.TrailingAmount is not null && change.TrailingAmount != order.TrailingAmount)))
            throw new InvalidDataException("Specify a supported, positive price change that differs from the observed order.");
    }

    /// <summary>
    /// A restored OCA exit pair (replacement stop plus limit target) may have one live leg changed:
    /// the target's limit price or the stop's stop or trailing amount, never its quantity.
    /// </summary>
    private static void ValidateOcaReplacementReview(OrderAmendmentPlan plan)
    {
        var source = plan.ReplacementStop!;
        // The target leg may move only its limit price. The stop leg may move only its stop or
        // trailing amount, and its order type must match whether the accepted replacement trails.
        var isTarget = OrderProtectionContract.IsTarget(source.Plan, plan.Target.Order);
        // Bracket items here are checked only for presence, current observation, account and
        // instrument; unlike the plain replacement path, no terminal state is required of the
        // other legs.
        if (!OrderCancellationContract.OwnsTarget(Baseline(plan)) ||
            plan.ReplacementRevision <= 0 ||
            plan.Change.TotalQuantity is not null ||
            (isTarget
                ? plan.Change.StopPrice is not null || plan.Change.TrailingAmount is not null || plan.Target.Order.OrderType != "LMT"
                : plan.Change.LimitPrice is not null || plan.Target.Order.OrderType != (source.Plan.TrailingAmount is null ? "STP" : "TRAIL")) ||
            plan.Target.Order.Quantity != source.Plan.Exposure.Quantity ||
            plan.Target.LastStatus is not { Status: "Submitted" or "PreSubmitted" } ||
            plan.Target.Order.Completed ||
            string.IsNullOrWhiteSpace(plan.Target.Order.OcaGroup) ||
            plan.Protection.OpenQuantity is not > 0m ||
            plan.OtherOrders is null ||
            plan.Bracket.Count(item => item == plan.Target) != 1 ||
            plan.Bracket.Any(item => item?.Order?.Instrument is null || item.LastStatus is null ||
                !item.ObservedInCurrentSnapshot ||
                item.Order.Account != plan.Target.Order.Account ||
                item.Order.Instrument.ConId != plan.Target.Order.Instrument.ConId))
            throw new InvalidDataException("A restored OCA exit amendment must change one live leg of the accepted replacement.");
    }

    public static void ValidateReplacementReview(OrderAmendmentPlan plan)
    {
        // Replacement stops with an OCA target take the OCA review and skip the exposure and risk
        // recomputation below.
        if (plan.ReplacementStop?.Plan.OcaTarget is not null)
        {
            ValidateOcaReplacementReview(plan);
            return;
        }
        var source = plan.ReplacementStop;
        // This short-circuits on a null source, so source is non-null once the throw below is
        // passed. The target must keep the accepted replacement's quantity and order type, and a
        // stop takes no limit or quantity change.
        bool unrestoredStopShape = source is null ||
            !OrderCancellationContract.OwnsTarget(Baseline(plan)) ||
            plan.ReplacementRevision <= 0 ||
            plan.Change.TotalQuantity is not null ||
            plan.Change.LimitPrice is not null ||
            plan.Target.Order.Quantity != source.Plan.Exposure.Quantity ||
            plan.Target.Order.OrderType != (source.Plan.TrailingAmount is null ? "STP" : "TRAIL");
        // Requires a consistent snapshot. There must be at least four bracket orders, each
        // observed now, with status identifiers matching the order, fills within zero and the
        // quantity and equal to execution quantity, and every non-target order terminal. Permanent
        // ids must be unique, other orders must be terminal on the same account and instrument,
        // and no client and order id pair may repeat across both lists.
        if (unrestoredStopShape ||
            plan.Target.LastStatus is not { Status: "Submitted" or "PreSubmitted" } ||
            !string.IsNullOrWhiteSpace(plan.Target.LastStatus.WhyHeld) ||
            plan.Target.Order.Completed ||
            plan.Target.Order.TimeInForce is not "GTC" ||
            plan.Target.Order.OutsideRegularHours ||
            plan.Target.Order.TrailingPercent is not null ||
            plan.Protection.State != BracketProtectionState.StopCovered ||
            plan.Protection.OpenQuantity is not > 0m ||
            plan.Bracket is not { Count: >= 4 } ||
            plan.OtherOrders is null ||
            plan.Bracket.Count(item => item == plan.Target) != 1 ||
            plan.Bracket.Any(item => item?.Order?.Instrument is null || item.LastStatus is null ||
                !item.ObservedInCurrentSnapshot ||
                item.Order.PermanentId <= 0 ||
                item.Order.Account != plan.Target.Order.Account ||
                item.Order.ClientId != plan.Target.Order.ClientId ||
                item.Order.Instrument.ConId != plan.Target.Order.Instrument.ConId ||
                item.LastStatus.OrderId != item.Order.OrderId ||
                item.LastStatus.PermanentId != item.Order.PermanentId ||
                item.LastStatus.ClientId != item.Order.ClientId ||
                item.LastStatus.ParentId != item.Order.ParentId ||
                item.LastStatus.Filled is null || item.LastStatus.Filled < 0m ||
                item.LastStatus.Filled > item.Order.Quantity ||
                item.LastStatus.Filled != item.ExecutionQuantity ||
                (item != plan.Target && !OrderLiquidationContract.Terminal(item))) ||
            plan.Bracket.Select(item => item.Order.PermanentId).Distinct().Count() != plan.Bracket.Count ||
            plan.OtherOrders.Any(item => item?.Order?.Instrument is null ||
                !item.ObservedInCurrentSnapshot ||
                !OrderLiquidationContract.Terminal(item) ||
                item.Order.Account != plan.Target.Order.Account ||
                item.Order.Instrument.ConId != plan.Target.Order.Instrument.ConId) ||
            plan.Bracket.Concat(plan.OtherOrders)
                .Select(item => (item.Order.ClientId, item.Order.OrderId)).Distinct().Count() !=
                plan.Bracket.Count + plan.OtherOrders.Count)
            throw new InvalidDataException("A complete owned exposure history and one accepted replacement stop are required for price amendment.");

        // The price change shape is checked only after the snapshot itself is accepted.
        ValidateChange(plan.Target.Order, plan.Change);
        var exposure = source.Plan.Exposure;
        var parent = exposure.Parent;
        var draft = parent.Plan.Draft;
        // The entry is the bracket order carrying the reservation's first order id and the parent
        // intent id; SingleOrDefault throws if more than one item matches.
        var entry = plan.Bracket.SingleOrDefault(item => item.Order.OrderId == parent.Plan.Reservation.FirstOrderId &&
            item.Order.OrderReference == parent.Id) ??
            throw new InvalidDataException("Missing original entry evidence.");
        // Open exposure is entry fills minus every other bracket fill; for example, an entry
        // filled 100 with exits filled 30 and 0 leaves 70.
        decimal open = entry.ExecutionQuantity -
            plan.Bracket.Where(item => item != entry).Sum(item => item.ExecutionQuantity);
        // Fields the change leaves null fall back to the live order, so the checks below judge the
        // order as it would stand after amendment.
        decimal? stop = plan.Change.StopPrice ?? plan.Target.Order.StopPrice;
        decimal? trailing = plan.Change.TrailingAmount ?? plan.Target.Order.TrailingAmount;
        // Open quantity must agree with protection, the signed account position (+70 for a buy,
        // -70 otherwise) and the target's remaining and total quantity. For a buy with draft stop
        // 95, a stop of 94 fails. With tick 0.05 and draft trailing 2.00, a trailing amount of
        // 1.50 passes and 1.52 fails. Stored risk must equal the recomputation and stay within
        // policy.
        if (plan.Bracket.Count(item => item.Order.OrderReference == parent.Id) != 3 ||
            open != plan.Protection.OpenQuantity ||
            plan.AccountPosition !=
                (draft.Direction == OrderDirection.Buy ? open : -open) ||
            plan.Target.LastStatus.Remaining != open ||
            plan.Target.Order.Quantity != plan.Target.LastStatus.Filled + open ||
            stop is null || stop <= 0m || !ContractPriceGrid.IsAligned(draft.Instrument, stop.Value) ||
            (draft.Direction == OrderDirection.Buy
                ? stop < draft.StopPrice : stop > draft.StopPrice) ||
            (draft.TrailingAmount is { } draftTrailing ? (trailing is null || trailing <= 0m ||
                trailing > draftTrailing || trailing % draft.Instrument.MinTick != 0m)
                : trailing is not null) ||
            plan.NominalStopRisk != OrderProtectionContract.NominalRisk(
                exposure with { OpenQuantity = open, PriorOrders = plan.Bracket }, stop.Value, trailing) ||
            plan.NominalStopRisk > parent.Policy.MaxStopRisk)
            throw new InvalidDataException("Replacement-stop amendment violates the explained exposure or original risk mandate.");
    }

    public static void Validate(OrderAmendmentIntent intent)
    {
        var plan = intent.Plan;
        if (plan == null || !Enum.IsDefined(intent.State))
            throw new InvalidDataException("Invalid amendment state or plan.");
        // Prepared and Discarded keep their meaning, and every other defined amendment state is
        // validated as TransmissionClaimed.
        var inner = new OrderCancellationIntent
        {
            Id = intent.Id,
            Plan = Baseline(plan),
            State = intent.State switch
            {
                OrderAmendmentState.Prepared => OrderCancellationState.Prepared,
                OrderAmendmentState.Discarded => OrderCancellationState.Discarded,
                _ => OrderCancellationState.TransmissionClaimed
            },
            CreatedAtUtc = intent.CreatedAtUtc,
            UpdatedAtUtc = intent.UpdatedAtUtc,
            TransmissionClaimedAtUtc = intent.TransmissionClaimedAtUtc,
            PaperConfirmation = intent.PaperConfirmation
        };
        // Cancellation rules run first, then the change shape is checked against the live target
        // order.
        OrderCancellationContract.Validate(inner);
        ValidateChange(plan.Target.Order, plan.Change);
        // ObservedRebalancedQuantity is accepted only when a total quantity is requested.
        if (intent.State == OrderAmendmentState.ObservedRebalancedQuantity && plan.Change.TotalQuantity is null)
            throw new InvalidDataException("Rebalanced quantity evidence applies only to exit quantity repair.");
        // Without a quantity change, a restored OCA exit requires a well-formed expected
        // quantity-independent fingerprint, and every other amendment must leave it null.
        if (plan.Change.TotalQuantity is { } totalQuantity)
        {
            // The new total must be cumulative fills plus reviewed open exposure, so 20 filled
            // with 30 open requires exactly 50. A quantity repair never passes alongside a
            // replacement stop, because both review paths reject a total quantity.
            if (plan.Protection.OpenQuantity is null || plan.Protection.OpenQuantity <= 0m ||
                !Fingerprint(plan.Target.Order.NativeQuantityIndependentFingerprint) ||
                totalQuantity != plan.Target.LastStatus.Filled + plan.Protection.OpenQuantity)
                throw new InvalidDataException("Exit quantity must equal its cumulative fills plus the reviewed open bracket exposure.");
        }
        else if (plan.ReplacementStop?.Plan.OcaTarget is not null ?
                !Fingerprint(plan.ExpectedNativeQuantityIndependentFingerprint) :
                plan.ExpectedNativeQuantityIndependentFingerprint is not null)
            throw new InvalidDataException("Quantity-independent amendment evidence applies to restored OCA exits and must be complete.");
        if (plan.ReplacementStop is not null)
        {
            ValidateReplacementReview(plan);
            // The live and expected parameter fingerprints must both be well formed and differ, so
            // an amendment that leaves the parameters unchanged is rejected.
            if (!Fingerprint(plan.Target.Order.NativeParametersFingerprint) ||
                !Fingerprint(plan.ExpectedNativeFingerprint) ||
                plan.ExpectedNativeFingerprint == plan.Target.Order.NativeParametersFingerprint)
                throw new InvalidDataException("Invalid replacement-stop amendment native fingerprint.");
            return;
        }
        // A plain bracket carries no revision and a non-null, empty list of other orders.
        if (plan.ReplacementRevision != 0 || plan.OtherOrders is not { Count: 0 })
            throw new InvalidDataException("Replacement revisions apply only to replacement stops.");
        // A plain amendment needs exactly three currently observed bracket orders with distinct
        // order ids. All must be on the target's account, client and instrument and reference the
        // parent intent. The target appears once, and nominal risk is non-negative.
        if (!Fingerprint(plan.Target.Order.NativeParametersFingerprint) ||
            !Fingerprint(plan.ExpectedNativeFingerprint) ||
            plan.ExpectedNativeFingerprint == plan.Target.Order.NativeParametersFingerprint ||
            plan.NominalStopRisk < 0m ||
            plan.Bracket is not { Count: 3 } ||
            plan.Bracket.Any(item => item?.Order?.Instrument is null ||
                item.LastStatus is null || !item.ObservedInCurrentSnapshot) ||
            plan.Bracket.Count(item => item == plan.Target) != 1 ||
            plan.Bracket.Select(item => item.Order.OrderId).Distinct().Count() != plan.Bracket.Count ||
            plan.Bracket.Any(item => item.Order.Account != plan.Target.Order.Account ||
                item.Order.ClientId != plan.Target.Order.ClientId ||
                item.Order.OrderReference != plan.ParentIntentId ||
                item.Order.Instrument.ConId != plan.Target.Order.Instrument.ConId))
            throw new InvalidDataException("Invalid amendment native fingerprint, risk or bracket evidence.");
    }
}
