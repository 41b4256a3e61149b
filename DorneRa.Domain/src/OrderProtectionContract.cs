using System.Globalization;

namespace DorneRa.Domain;

/// <summary>
/// Validation and risk arithmetic for replacement protective stops; every failure surfaces as
/// InvalidDataException.
/// </summary>
public static class OrderProtectionContract
{
    /// <summary>
    /// The protected exposure must itself be a valid liquidation history, and the stop must sit on
    /// the losing side of the entry, on the price grid, with its recorded nominal risk matching the
    /// exposure.
    /// </summary>
    public static void Validate(OrderProtectionIntent intent)
    {
        var plan = intent?.Plan;
        if (plan?.Exposure is null || string.IsNullOrWhiteSpace(intent!.Id) || intent.Id.Length > 45 ||
            !Enum.IsDefined(intent.State) || intent.CreatedAtUtc == DateTimeOffset.MinValue || intent.UpdatedAtUtc < intent.CreatedAtUtc)
            throw new InvalidDataException("Protection intent identity, state or plan is incomplete.");
        OrderLiquidationContract.ValidatePlan(plan.Exposure);
        var draft = plan.Exposure.Parent.Plan.Draft;
        var instrument = draft.Instrument;
        if (plan.StopPrice <= 0 || !ContractPriceGrid.IsAligned(instrument, plan.StopPrice) ||
            plan.TrailingAmount is <= 0 ||
            plan.NominalStopRisk != NominalRisk(plan.Exposure, plan.StopPrice, plan.TrailingAmount) ||
            plan.OcaTarget is { } target && (target.Price <= 0 || !ContractPriceGrid.IsAligned(instrument, target.Price) ||
                target.Reservation is not { Count: 1 } || target.Reservation.ClientId != plan.Exposure.Connection.ClientId ||
                (draft.Direction == OrderDirection.Buy ? target.Price <= plan.StopPrice : target.Price >= plan.StopPrice)))
            throw new InvalidDataException("Protective stop price, OCA target or nominal risk does not match the protected exposure.");
    }

    /// <summary>
    /// Only a stop that may be working at the broker can be cancelled: once it is known terminal,
    /// discarded or never sent, there is nothing to cancel.
    /// </summary>
    public static bool CanCancel(OrderProtectionIntent intent) => intent.State is
        OrderProtectionState.SentAwaitingBroker or
        OrderProtectionState.Uncertain or
        OrderProtectionState.ObservedProtection;

    /// <summary>
    /// Open quantity times the price distance from the entry average to the stop (or the trailing
    /// amount when larger), in account currency through the multiplier, plus fees for entry and exit.
    /// A stop beyond the entry on the profitable side counts as zero price risk.
    /// </summary>
    public static decimal NominalRisk(OrderLiquidationPlan exposure, decimal stopPrice, decimal? trailingAmount)
    {
        var parent = exposure.Parent;
        var draft = parent.Plan.Draft;
        var entry = exposure.PriorOrders.FirstOrDefault(item => item.Order.OrderReference == parent.Id &&
            item.Order.OrderId == parent.Plan.Reservation.FirstOrderId)?.ExecutionAveragePrice ?? draft.EntryLimit;
        var instrument = draft.Instrument;
        var multiplier = string.IsNullOrEmpty(instrument.Multiplier) ? 1m
            : decimal.TryParse(instrument.Multiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
                ? parsed : throw new InvalidDataException("Unknown contract multiplier.");
        var directional = Math.Max(0, draft.Direction == OrderDirection.Buy ? entry - stopPrice : stopPrice - entry);
        if (trailingAmount is { } trail) directional = Math.Max(directional, trail);
        return exposure.OpenQuantity * (directional * multiplier + 2 * parent.Policy.EstimatedFeePerUnitPerSide);
    }

    /// <summary>An order is the OCA target leg when it carries the protection's target reservation.</summary>
    public static bool IsTarget(OrderProtectionPlan plan, BrokerOrder order) =>
        plan.OcaTarget is { } target && order.OrderId == target.Reservation.FirstOrderId &&
        order.ClientId == target.Reservation.ClientId && order.LimitPrice is not null;
}
