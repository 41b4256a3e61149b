using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static partial class ProtectionEvidence
{
    /// <summary>
    /// Returns both legs of an OCA replacement protection, its stop and its limit target, each a
    /// standalone GTC order on the side opposite the entry in the protection's own OCA group with
    /// proportional reduction. Absence or ambiguity of either leg throws; with requireCurrent,
    /// both must also be in the current snapshot.
    /// </summary>
    internal static IReadOnlyList<ObservedOrder> OcaOrders(
        OrderProtectionIntent intent, TradingLedgerSnapshot ledger, bool requireCurrent)
    {
        var plan = intent.Plan;
        var target = plan.OcaTarget ?? throw new InvalidOperationException("The protection has no OCA target.");
        var draft = plan.Exposure.Parent.Plan.Draft;
        int clientId = plan.Exposure.Connection.ClientId;
        int stopId = plan.Exposure.Reservation.FirstOrderId;
        int targetId = target.Reservation.FirstOrderId;
        ObservedOrder[] matches = ledger.Orders.Where(order => order.Order.OrderReference == intent.Id
            || (order.Order.ClientId == clientId && (order.Order.OrderId == stopId || order.Order.OrderId == targetId))).ToArray();
        ObservedOrder[] stops = matches.Where(order => order.Order.OrderId == stopId).ToArray();
        ObservedOrder[] targets = matches.Where(order => order.Order.OrderId == targetId).ToArray();
        if (matches.Length != 2 || stops.Length != 1 || targets.Length != 1) throw new InvalidOperationException(
            "A previously claimed OCA protection is absent or ambiguous; absence never proves non-transmission.");
        // The latest observed amendment of each leg, by revision, defines its expected prices.
        OrderAmendmentIntent? Latest(bool targetLeg) => ledger.Amendments.Where(item => item.Plan.ReplacementStop?.Id == intent.Id
                && item.State == OrderAmendmentState.ObservedRequestedParameters
                && OrderProtectionContract.IsTarget(plan, item.Plan.Target.Order) == targetLeg)
            .OrderByDescending(item => item.Plan.ReplacementRevision).FirstOrDefault();
        var stopAmendment = Latest(false);
        var targetAmendment = Latest(true);
        decimal? expectedStop = stopAmendment is null ? plan.StopPrice
            : stopAmendment.Plan.Change.StopPrice ?? stopAmendment.Plan.Target.Order.StopPrice;
        decimal? expectedTrail = stopAmendment is null ? plan.TrailingAmount
            : stopAmendment.Plan.Change.TrailingAmount ?? stopAmendment.Plan.Target.Order.TrailingAmount;
        decimal? expectedLimit = targetAmendment is null ? target.Price
            : targetAmendment.Plan.Change.LimitPrice ?? targetAmendment.Plan.Target.Order.LimitPrice;
        string side = draft.Direction == OrderDirection.Buy ? "SELL" : "BUY";
        long[] permanentIds = [stops[0].Order.PermanentId, targets[0].Order.PermanentId];
        foreach (var observedOrder in new[] { stops[0], targets[0] })
        {
            var order = observedOrder.Order;
            bool isStop = observedOrder == stops[0];
            bool terminal = OrderLiquidationContract.Terminal(observedOrder);
            // Linked fills reduce both legs proportionally, so a leg may be smaller than the
            // protected quantity but never larger.
            if (order.OrderReference != intent.Id || order.ClientId != clientId || order.Account != draft.Account
                || order.Instrument.ConId != draft.Instrument.ConId || order.PermanentId <= 0 || order.ParentId != 0
                || order.Side != side || order.OrderType != (isStop ? plan.TrailingAmount is null ? "STP" : "TRAIL" : "LMT")
                || order.TimeInForce != "GTC" || order.OutsideRegularHours || !order.Transmit
                || !string.IsNullOrEmpty(order.GoodTillDate) || order.OcaGroup != intent.Id || order.OcaType != 2
                || order.TrailingPercent is not null
                || (isStop ? StopDisagrees(observedOrder, draft.Direction, expectedStop, expectedTrail)
                    : !terminal && order.LimitPrice != expectedLimit)
                || order.Quantity is not > 0m || order.Quantity > plan.Exposure.Quantity || FillsDisagree(observedOrder)
                || (requireCurrent && !observedOrder.ObservedInCurrentSnapshot))
                throw new InvalidOperationException(
                    "OCA protection identity, requested quantity, cumulative fills or effective executions disagree.");
        }
        // Both legs share the reference, so an execution carrying it must belong to one of them.
        foreach (var execution in ledger.Executions.Where(item => !item.Superseded
                     && (permanentIds.Contains(item.Execution.PermanentId) || item.Execution.OrderReference == intent.Id))
                     .Select(item => item.Execution))
            if (!permanentIds.Contains(execution.PermanentId) || execution.Account != draft.Account
                || execution.Instrument.ConId != draft.Instrument.ConId
                || (execution.Side == "BOT" ? "BUY" : execution.Side == "SLD" ? "SELL" : execution.Side) != side
                || (!string.IsNullOrEmpty(execution.OrderReference) && execution.OrderReference != intent.Id))
                throw new InvalidOperationException(
                    "OCA protection execution has conflicting permanent identity, account, contract or side.");
        return [stops[0], targets[0]];
    }
}
