/*
 * Gathers the observed broker orders behind a parent order's protective stops and refuses to
 * return anything it cannot fully reconcile. For each protection that may have been sent, Orders
 * finds exactly one matching order and works out the stop or trail it should carry from the latest
 * observed amendment. It then checks identity, order shape, quantity, status and executions,
 * throwing on the first disagreement. StopDisagrees and FillsDisagree hold the price and fill
 * comparisons.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static partial class ProtectionEvidence
{
    public static IReadOnlyList<ObservedOrder> Orders(
        OrderIntent parent, TradingLedgerSnapshot ledger)
    {
        var observed = new List<ObservedOrder>();
        // Protections that may not have transmitted are skipped, since no order is expected for
        // them.
        foreach (var intent in ledger.Protections.Where(
            item => item.Plan.Exposure.Parent.Id == parent.Id && item.MayHaveTransmitted))
        {
            // OCA protections are gathered by OcaOrders instead and skip every check below.
            if (intent.Plan.OcaTarget is not null)
            {
                observed.AddRange(OcaOrders(intent, ledger, false));
                continue;
            }
            // An order matches by reference, or by the connection's client id plus the reserved
            // first order id; no match and several matches both throw.
            ObservedOrder[] matches = ledger.Orders.Where(order =>
                order.Order.OrderReference == intent.Id
                || (order.Order.ClientId == intent.Plan.Exposure.Connection.ClientId
                    && order.Order.OrderId == intent.Plan.Exposure.Reservation.FirstOrderId)).ToArray();
            if (matches.Length != 1) throw new InvalidOperationException(
                    "A previously claimed protection is absent or ambiguous; absence never proves non-transmission.");
            // Only amendments observed with their requested parameters count, and the highest
            // replacement revision wins. A field the change leaves null falls back to the targeted
            // order's value.
            var amendment = ledger.Amendments.Where(item => item.Plan.ReplacementStop?.Id == intent.Id
                && item.State == OrderAmendmentState.ObservedRequestedParameters)
                .OrderByDescending(item => item.Plan.ReplacementRevision).FirstOrDefault();
            decimal? expectedStop = amendment is null
                ? intent.Plan.StopPrice
                : amendment.Plan.Change.StopPrice ?? amendment.Plan.Target.Order.StopPrice;
            decimal? expectedTrail = amendment is null
                ? intent.Plan.TrailingAmount
                : amendment.Plan.Change.TrailingAmount ?? amendment.Plan.Target.Order.TrailingAmount;
            var observedOrder = matches[0];
            var order = observedOrder.Order;
            var draft = parent.Plan.Draft;
            // The protection must close the parent's direction, so a buy parent needs SELL. Its
            // type follows the plan: STP without a trailing amount and TRAIL with one, even when
            // an amendment changed the prices.
            if (order.OrderReference != intent.Id || order.OrderId != intent.Plan.Exposure.Reservation.FirstOrderId
                || order.ClientId != intent.Plan.Exposure.Connection.ClientId || order.Account != draft.Account
                || order.Instrument.ConId != draft.Instrument.ConId || order.PermanentId <= 0
                || order.ParentId != 0 || order.Side != (draft.Direction == OrderDirection.Buy ? "SELL" : "BUY")
                || order.OrderType != (intent.Plan.TrailingAmount is null ? "STP" : "TRAIL")
                || order.TimeInForce != "GTC" || order.OutsideRegularHours || !order.Transmit
                || !string.IsNullOrEmpty(order.GoodTillDate) || !string.IsNullOrEmpty(order.OcaGroup)
                || order.OcaType != 0 || order.TrailingPercent is not null
                || StopDisagrees(observedOrder, draft.Direction, expectedStop, expectedTrail)
                || order.Quantity != intent.Plan.Exposure.Quantity || FillsDisagree(observedOrder))
                throw new InvalidOperationException(
                    "Protection identity, requested quantity, cumulative fills or effective executions disagree.");
            // Executions are picked by permanent id or reference and must then agree on both, so
            // one matched by reference under another permanent id throws. BOT and SLD map to BUY
            // and SELL before the side is compared, and superseded executions are ignored.
            foreach (var execution in ledger.Executions.Where(item => !item.Superseded
                         && (item.Execution.PermanentId == order.PermanentId
                             || item.Execution.OrderReference == intent.Id)).Select(item => item.Execution))
                if (execution.PermanentId != order.PermanentId || execution.Account != draft.Account
                    || execution.Instrument.ConId != draft.Instrument.ConId
                    || (execution.Side == "BOT" ? "BUY" : execution.Side == "SLD" ? "SELL" : execution.Side) != order.Side
                    || (!string.IsNullOrEmpty(execution.OrderReference)
                        && execution.OrderReference != intent.Id)) throw new InvalidOperationException(
                        "Protection execution has conflicting permanent identity, account, contract or side.");
            observed.Add(observedOrder);
        }
        return observed;
    }

    /// <summary>
    /// A working stop must carry the expected trail and the expected stop; a working trail a
    /// positive stop no worse than the expected one.
    /// </summary>
    private static bool StopDisagrees(ObservedOrder observedOrder, OrderDirection direction, decimal? expectedStop, decimal? expectedTrail)
    {
        var order = observedOrder.Order;
        // Terminal orders never disagree on price. Example for a buy parent with an expected trail
        // stop of 95: an observed stop of 97 passes and 94 fails; for a sell parent the comparison
        // flips.
        return !OrderLiquidationContract.Terminal(observedOrder)
            && (order.TrailingAmount != expectedTrail
                || (expectedTrail is null
                    ? order.StopPrice != expectedStop
                    : (order.StopPrice is not > 0m
                        || (direction == OrderDirection.Buy
                            ? order.StopPrice < expectedStop
                            : order.StopPrice > expectedStop))));
    }

    /// <summary>The order's last status must name the order and agree with its quantity and executions.</summary>
    private static bool FillsDisagree(ObservedOrder observedOrder)
    {
        var order = observedOrder.Order;
        var status = observedOrder.LastStatus;
        // A missing Filled, or a missing Remaining on a working order, fails the pattern checks.
        // Example: quantity 10 with executions totalling 4 needs Filled 4 and, while working,
        // Remaining 6; a Filled status needs 10 and 0.
        return status is null
            || status.OrderId != order.OrderId || status.PermanentId != order.PermanentId
            || status.ClientId != order.ClientId || status.ParentId != 0
            || status.Filled is not >= 0m || status.Filled > order.Quantity
            || status.Filled != observedOrder.ExecutionQuantity
            || (OrderLiquidationContract.Status(observedOrder) == "Filled"
                && (status.Filled != order.Quantity || status.Remaining != 0m))
            || (!OrderLiquidationContract.Terminal(observedOrder)
                && (status.Remaining is not >= 0m
                    || status.Remaining != order.Quantity - status.Filled));
    }
}
