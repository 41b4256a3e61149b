/*
 * Sends orders and turns order and execution callbacks into trading events. Order ids come from a
 * local counter under _gate; each reservation is recorded by its first id with the connection
 * epoch, and PlaceAsync checks every reservation of a send is still current, consumes them, then
 * places each leg under consecutive ids. Amendments re-send an observed order under its own id,
 * and Fingerprint hashes the user-controlled parameters so a reviewed amendment can be matched
 * against the echo built by ToBrokerOrder. Callbacks always record which account owns each order
 * and execution, but publish to the unbounded channel only while that account is the observed one.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using IBApi;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

public sealed partial class OfficialIbTransport
{
    /// <summary>
    /// Read through ReadTradingEventsAsync; being unbounded, writes are not refused for lack of
    /// space.
    /// </summary>
    private readonly Channel<TradingEvent> _tradingEvents = Channel.CreateUnbounded<TradingEvent>();
    // Reserved blocks by first order id, each valid only on the connection that reserved it.
    private readonly Dictionary<int, (string Epoch, int Count)> _reservations = [];
    // Order and execution accounts, so statuses and commissions (which name none) can be attributed.
    private readonly ConcurrentDictionary<(int ClientId, int OrderId), string> _orderAccounts = new();
    private readonly ConcurrentDictionary<string, string> _executionAccounts = new();
    /// <summary>
    /// The next id to hand out; ReserveAsync only ever adds to it.
    /// </summary>
    private int _nextOrderId;
    /// <summary>
    /// The active observation, or null when none; callbacks read it with Volatile.Read.
    /// </summary>
    private TradingObservation? _trading;
    /// <summary>
    /// Feeds event ids and runs across observations.
    /// </summary>
    private long _tradingSequence;

    public bool SupportsTradingDrain => false;

    public Task StopAndDrainTradingAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException("Acknowledged trading capture drain is not supported.");

    /// <summary>
    /// Three ids: entry, target, stop.
    /// </summary>
    public Task<OrderIdReservation> ReserveBracketIdsAsync(CancellationToken cancellationToken) => ReserveAsync(3, cancellationToken);

    public Task<OrderIdReservation> ReserveProtectionIdAsync(CancellationToken cancellationToken) => ReserveAsync(1, cancellationToken);

    public Task<OrderIdReservation> ReserveLiquidationIdAsync(CancellationToken cancellationToken) => ReserveAsync(1, cancellationToken);

    public bool IsReservationCurrent(PreparedBracket plan) => IsCurrent(plan.Reservation, 3);

    /// <summary>
    /// The exposure's stop needs its one-id reservation current, and so does the OCA target's when
    /// a target exists.
    /// </summary>
    public bool IsProtectionReservationCurrent(OrderProtectionPlan plan)
        => IsCurrent(plan.Exposure.Reservation, 1) && (plan.OcaTarget is null || IsCurrent(plan.OcaTarget.Reservation, 1));

    public bool IsLiquidationReservationCurrent(OrderLiquidationPlan plan) => IsCurrent(plan.Reservation, 1);

    /// <summary>Released ids are never handed out again: TWS only accepts increasing order ids.</summary>
    public void ReleaseReservation(OrderIdReservation reservation)
    {
        // Only the record is dropped, so IsCurrent fails for it; the counter is not rewound.
        lock (_gate) _reservations.Remove(reservation.FirstOrderId);
    }

    /// <summary>
    /// Entry limit (good till the draft's time) with a target limit and a stop or trailing stop as
    /// children; both exits share the bracket's reference as a blocking OCA group. Ids: entry,
    /// target, stop. Only the last leg transmits, so TWS receives the three together.
    /// </summary>
    public Task SendBracketAsync(PreparedBracket plan, CancellationToken cancellationToken)
    {
        var draft = plan.Draft;
        var reference = RequireReference(plan.Reference);
        var (entrySide, exitSide) = Sides(draft.Direction);
        var first = plan.Reservation.FirstOrderId;
        // The draft's good-till time is converted to UTC and written in the API's dash-separated
        // date-time form.
        var entry = new Order
        {
            Action = entrySide,
            TotalQuantity = draft.Quantity,
            OrderType = "LMT",
            LmtPrice = (double)draft.EntryLimit,
            Tif = "GTD",
            GoodTillDate = draft.GoodTillUtc.UtcDateTime.ToString("yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture),
            OrderRef = reference,
            Account = draft.Account,
            Transmit = false
        };
        // ParentId ties the target to the entry, which takes the first reserved id.
        var target = new Order
        {
            Action = exitSide,
            TotalQuantity = draft.Quantity,
            OrderType = "LMT",
            LmtPrice = (double)draft.TargetPrice,
            Tif = "GTC",
            ParentId = first,
            OcaGroup = reference,
            OcaType = 2,
            OrderRef = reference,
            Account = draft.Account,
            Transmit = false
        };
        var stop = Stop(exitSide, draft.Quantity, draft.StopPrice, draft.TrailingAmount, reference, draft.Account);
        (stop.ParentId, stop.OcaGroup, stop.OcaType) = (first, reference, 2);
        // One reservation carries all three legs, so with first id 100 the entry is 100, the
        // target 101 and the stop 102, both exits having parent 100.
        return PlaceAsync(draft.Instrument, draft.Account, [(plan.Reservation, [entry, target, stop])], cancellationToken);
    }

    /// <summary>
    /// A standalone good-till-cancelled stop (or trailing stop) for the open exposure; with an OCA
    /// target, a target limit joins it in a blocking OCA group named by the reference.
    /// </summary>
    public Task SendProtectionAsync(OrderProtectionPlan plan, CancellationToken cancellationToken)
    {
        // Side and account come from the parent's draft, while quantity comes from the exposure.
        var draft = plan.Exposure.Parent.Plan.Draft;
        var reference = RequireReference(plan.Exposure.Reference);
        var (_, exitSide) = Sides(draft.Direction);
        var stop = Stop(exitSide, plan.Exposure.Quantity, plan.StopPrice, plan.TrailingAmount, reference, draft.Account);
        // The stop uses the exposure's reservation and is placed first; an OCA target uses its own
        // one-id reservation and follows.
        List<(OrderIdReservation, Order[])> orders = [(plan.Exposure.Reservation, [stop])];
        if (plan.OcaTarget is { } oca)
        {
            (stop.OcaGroup, stop.OcaType) = (reference, 2);
            orders.Add((oca.Reservation, [new Order
            {
                Action = exitSide,
                TotalQuantity = plan.Exposure.Quantity,
                OrderType = "LMT",
                LmtPrice = (double)oca.Price,
                Tif = "GTC",
                OcaGroup = reference,
                OcaType = 2,
                OrderRef = reference,
                Account = draft.Account
            }]));
        }
        return PlaceAsync(draft.Instrument, draft.Account, orders, cancellationToken);
    }

    public Task SendLiquidationAsync(OrderLiquidationPlan plan, CancellationToken cancellationToken)
    {
        var draft = plan.Parent.Plan.Draft;
        var (_, exitSide) = Sides(draft.Direction);
        // A market order on the exit side with no time in force set.
        var order = new Order
        {
            Action = exitSide,
            TotalQuantity = plan.Quantity,
            OrderType = "MKT",
            OrderRef = RequireReference(plan.Reference),
            Account = draft.Account
        };
        return PlaceAsync(draft.Instrument, draft.Account, [(plan.Reservation, [order])], cancellationToken);
    }

    public Task CancelOrderAsync(string operationId, OrderCancellationPlan plan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = plan.Target.Order;
        var connection = RequireWritableConnection(target.Account);
        if (target.ClientId != connection.ClientId)
            throw new InvalidOperationException($"Order {target.OrderId} belongs to client {target.ClientId}; only its own client can cancel it.");
        // The empty string is passed as the manual cancel time.
        connection.Client.cancelOrder(target.OrderId, string.Empty);
        return Task.CompletedTask;
    }

    /// <summary>Re-sends the observed order under its own id with the change applied.</summary>
    public Task AmendOrderAsync(string operationId, OrderAmendmentPlan plan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = plan.Target.Order;
        var connection = RequireWritableConnection(target.Account);
        if (target.ClientId != connection.ClientId)
            throw new InvalidOperationException($"Order {target.OrderId} belongs to client {target.ClientId}; only its own client can amend it.");
        // Placing an order under an existing id asks TWS to modify that order; the contract is
        // rebuilt from the observed instrument.
        connection.Client.placeOrder(target.OrderId, OfficialIbContractMapper.ToContract(target.Instrument), AmendedOrder(plan));
        return Task.CompletedTask;
    }

    /// <summary>The native fingerprint the amended order will be echoed with.</summary>
    public Task<string> ReviewAmendmentAsync(OrderAmendmentPlan plan, CancellationToken cancellationToken)
        => Task.FromResult(Fingerprint(plan.Target.Order.Instrument.ConId, AmendedOrder(plan), withQuantity: true));

    public Task<OrderAmendmentNativeReview> ReviewAmendmentWithQuantityEvidenceAsync(OrderAmendmentPlan plan, CancellationToken cancellationToken)
    {
        var order = AmendedOrder(plan);
        var conId = plan.Target.Order.Instrument.ConId;
        // One fingerprint with quantity and one with "*" in its place, letting a caller tell
        // whether an echo differs from the review only in quantity.
        return Task.FromResult(new OrderAmendmentNativeReview(
            Fingerprint(conId, order, withQuantity: true),
            Fingerprint(conId, order, withQuantity: false)));
    }

    public IAsyncEnumerable<TradingEvent> ReadTradingEventsAsync(CancellationToken cancellationToken)
        => _tradingEvents.Reader.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Starts a snapshot of the account's open orders, completed orders and executions; their end
    /// markers complete it, and later order callbacks keep streaming under the same generation.
    /// </summary>
    public Task ObserveTradingAsync(string account, string generation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var connection = RequireConnection();
        // Each call gets a fresh executions request id and replaces any earlier observation, so
        // later callbacks are attributed to the new generation.
        var observation = new TradingObservation(account, generation, connection.Key, NextRequestId());
        Volatile.Write(ref _trading, observation);
        // Published before the requests are sent, so it precedes every reply of this snapshot in
        // the channel.
        PublishTrading(observation, TradingEventKind.SnapshotStarted, "Requesting open orders, completed orders and executions.");
        connection.Client.reqAllOpenOrders();
        // The true argument limits completed orders to API orders; executions are filtered to the
        // observed account.
        connection.Client.reqCompletedOrders(true);
        connection.Client.reqExecutions(observation.ExecutionsRequestId, new ExecutionFilter { AcctCode = account });
        return Task.CompletedTask;
    }

    public Task StopObservingTradingAsync(CancellationToken cancellationToken)
    {
        // Callbacks still update the account maps afterwards, but Observing returns null, so
        // nothing more is published.
        Volatile.Write(ref _trading, null);
        return Task.CompletedTask;
    }

    private Task<OrderIdReservation> ReserveAsync(int count, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Taken inside the lock so the recorded epoch belongs to the connection current at
            // reservation time.
            var connection = RequireConnection();
            // With the counter at 100 and count 3, the reservation covers 100 to 102 and the
            // counter moves to 103.
            var first = _nextOrderId;
            _nextOrderId += count;
            _reservations[first] = (connection.Epoch, count);
            return Task.FromResult(new OrderIdReservation { FirstOrderId = first, Count = count, ClientId = connection.ClientId });
        }
    }

    private bool IsCurrent(OrderIdReservation reservation, int count)
    {
        // Current means: an open connection, the same client id, the expected count, and a record
        // with the same epoch; after a reconnect the epoch differs, so older reservations fail
        // even if their record remains.
        lock (_gate)
            return _connection is { Closed: false } connection
                && reservation.ClientId == connection.ClientId
                && reservation.Count == count
                && _reservations.TryGetValue(reservation.FirstOrderId, out var held)
                && held == (connection.Epoch, count);
    }

    /// <summary>
    /// Consumes every reservation (all must still be current), then sends each order under the
    /// next id of its reservation, in order.
    /// </summary>
    private Task PlaceAsync(
        ResolvedInstrument instrument,
        string account,
        IReadOnlyList<(OrderIdReservation Reservation, Order[] Orders)> orders,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Connection connection;
        lock (_gate)
        {
            connection = RequireWritableConnection(account);
            // All reservations are checked before any is removed, so one stale reservation refuses
            // the whole send and nothing is placed partially.
            if (orders.Any(item => !IsCurrent(item.Reservation, item.Orders.Length)))
                throw new InvalidOperationException("The order id reservation is no longer current on this connection.");
            // Removing consumes the ids, so sending the same plan again fails the check instead of
            // reusing them.
            foreach (var item in orders) _reservations.Remove(item.Reservation.FirstOrderId);
        }
        var contract = OfficialIbContractMapper.ToContract(instrument);
        foreach (var (reservation, legs) in orders)
            for (var index = 0; index < legs.Length; index++)
            {
                var orderId = reservation.FirstOrderId + index;
                // Recorded before placing, so an orderStatus for this id can be attributed to the
                // account before any openOrder echo arrives.
                _orderAccounts[(connection.ClientId, orderId)] = account;
                connection.Client.placeOrder(orderId, contract, legs[index]);
            }
        return Task.CompletedTask;
    }

    /// <summary>Refuses order writes that the session's access switches do not allow.</summary>
    private Connection RequireWritableConnection(string account)
    {
        var connection = RequireConnection();
        // Writes need the real-account switch to allow them and, for demo accounts, the demo
        // switch not to disable them.
        var kind = BrokerAccountAccess.Classify(_managedAccounts);
        if (!BrokerAccountAccess.AllowsWriteRequests(_managedAccounts, RealAccountApiWritesEnabled)
            || kind == BrokerAccountKind.Demo && DemoAccountApiWritesDisabled)
            throw new InvalidOperationException("API orders are not enabled for the accounts of this connection.");
        // The requested account is trimmed and upper-cased before it is looked up among the
        // connection's accounts.
        if (!BrokerAccountAccess.Accounts(_managedAccounts).Contains(account.Trim().ToUpperInvariant()))
            throw new InvalidOperationException($"Account {account} is not managed by this connection.");
        return connection;
    }

    /// <summary>
    /// Blank references and references over 45 characters are refused; exactly 45 is accepted.
    /// </summary>
    private static string RequireReference(string reference)
        => string.IsNullOrWhiteSpace(reference) || reference.Length > 45
            ? throw new InvalidOperationException("An order reference of 1 to 45 characters is required.")
            : reference;

    /// <summary>
    /// Buy enters with BUY and exits with SELL; any other direction is the reverse.
    /// </summary>
    private static (string Entry, string Exit) Sides(OrderDirection direction)
        => direction == OrderDirection.Buy ? ("BUY", "SELL") : ("SELL", "BUY");

    /// <summary>A GTC stop at the stop price, or a trailing stop by the amount starting there.</summary>
    private static Order Stop(string side, decimal quantity, decimal stopPrice, decimal? trailingAmount, string reference, string account)
        => new()
        {
            Action = side,
            TotalQuantity = quantity,
            OrderType = trailingAmount is null ? "STP" : "TRAIL",
            AuxPrice = (double)(trailingAmount ?? stopPrice),
            TrailStopPrice = trailingAmount is null ? double.MaxValue : (double)stopPrice,
            Tif = "GTC",
            OrderRef = reference,
            Account = account
        };

    /// <summary>
    /// Starts from the observed order and lets each set change field override it; AuxPrice means
    /// the trailing amount for TRAIL, the stop price for STP, and is unset otherwise, while an
    /// unknown quantity with no change becomes 0.
    /// </summary>
    private static Order AmendedOrder(OrderAmendmentPlan plan)
    {
        var order = plan.Target.Order;
        var change = plan.Change;
        var trail = order.OrderType == "TRAIL";
        return new Order
        {
            OrderId = order.OrderId,
            ClientId = order.ClientId,
            PermId = order.PermanentId,
            ParentId = order.ParentId,
            Action = order.Side,
            TotalQuantity = change.TotalQuantity ?? order.Quantity ?? 0m,
            OrderType = order.OrderType,
            LmtPrice = ToDouble(change.LimitPrice ?? order.LimitPrice),
            AuxPrice = ToDouble(trail ? change.TrailingAmount ?? order.TrailingAmount
                : order.OrderType == "STP" ? change.StopPrice ?? order.StopPrice : null),
            TrailStopPrice = trail ? ToDouble(change.StopPrice ?? order.StopPrice) : double.MaxValue,
            TrailingPercent = ToDouble(order.TrailingPercent),
            Tif = order.TimeInForce,
            GoodTillDate = order.GoodTillDate,
            OcaGroup = order.OcaGroup ?? string.Empty,
            OcaType = order.OcaType,
            OrderRef = order.OrderReference,
            Account = order.Account,
            OutsideRth = order.OutsideRegularHours
        };
    }

    /// <summary>
    /// Null maps to double.MaxValue, the API's unset value; Price below maps it back to null.
    /// </summary>
    private static double ToDouble(decimal? value) => value is { } set ? (double)set : double.MaxValue;

    private static decimal? Price(double value) => value == double.MaxValue ? null : ToDecimal(value);

    /// <summary>
    /// "native-v1:" and the SHA-256 of every parameter the user controls (TWS-managed values such
    /// as the trailing stop's current level and the transmit flag left out), so an order echo and
    /// a reviewed amendment compare equal exactly when TWS holds the reviewed parameters.
    /// </summary>
    private static string Fingerprint(int conId, Order order, bool withQuantity)
    {
        // Quantity is written without trailing zeros, so 10.50 and 10.5 hash alike, or as "*" when
        // excluded; unset prices join as empty fields.
        var text = string.Join('|',
            conId.ToString(CultureInfo.InvariantCulture), order.Action,
            withQuantity ? order.TotalQuantity.ToString("0.############################", CultureInfo.InvariantCulture) : "*",
            order.OrderType, Price(order.LmtPrice), Price(order.AuxPrice), Price(order.TrailingPercent),
            order.Tif, order.GoodTillDate, order.OcaGroup, order.OcaType.ToString(CultureInfo.InvariantCulture),
            order.ParentId.ToString(CultureInfo.InvariantCulture), order.OrderRef, order.Account, order.OutsideRth);
        // Upper-case hex of the SHA-256 of the UTF-8 text.
        return "native-v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Maps stop and trailing fields by order type the reverse way AmendedOrder writes them; a
    /// completed order reports its CompletedStatus when TWS supplies one, else Status.
    /// </summary>
    private static BrokerOrder ToBrokerOrder(int orderId, Contract contract, Order order, OrderState state, bool completed)
    {
        var trail = order.OrderType == "TRAIL";
        return new BrokerOrder(
            orderId, order.ClientId, order.PermId, order.ParentId, order.Account,
            OfficialIbContractMapper.ToInstrument(contract), order.Action, order.OrderType, order.Tif,
            order.TotalQuantity, Price(order.LmtPrice),
            trail ? Price(order.TrailStopPrice) : order.OrderType == "STP" ? Price(order.AuxPrice) : null,
            trail ? Price(order.AuxPrice) : null,
            order.GoodTillDate, order.OrderRef,
            completed && state.CompletedStatus.Length > 0 ? state.CompletedStatus : state.Status,
            completed)
        {
            NativeParametersFingerprint = Fingerprint(contract.ConId, order, withQuantity: true),
            NativeQuantityIndependentFingerprint = Fingerprint(contract.ConId, order, withQuantity: false),
            TrailingPercent = Price(order.TrailingPercent),
            OcaGroup = order.OcaGroup,
            OcaType = order.OcaType,
            Transmit = order.Transmit,
            OutsideRegularHours = order.OutsideRth,
            BrokerCompletedTime = state.CompletedTime
        };
    }

    /// <summary>
    /// Ids are the generation, a colon and the transport-wide sequence, so generation g at sequence
    /// 42 yields "g:42".
    /// </summary>
    private void PublishTrading(
        TradingObservation observation,
        TradingEventKind kind,
        string message = "",
        BrokerOrder? order = null,
        BrokerOrderStatus? status = null,
        BrokerExecution? execution = null,
        BrokerCommission? commission = null)
        => _tradingEvents.Writer.TryWrite(new TradingEvent
        {
            Id = $"{observation.Generation}:{Interlocked.Increment(ref _tradingSequence)}",
            Kind = kind,
            Account = observation.Account,
            Connection = observation.Connection,
            Generation = observation.Generation,
            ReceivedAtUtc = DateTimeOffset.UtcNow,
            Message = message,
            Order = order,
            OrderStatus = status,
            Execution = execution,
            Commission = commission
        });

    /// <summary>The observation while <paramref name="account"/> is the observed account.</summary>
    private TradingObservation? Observing(string? account)
        => Volatile.Read(ref _trading) is { } observation && account == observation.Account ? observation : null;

    // ---- EWrapper: orders, executions ----

    public void openOrder(int orderId, Contract contract, Order order, OrderState orderState)
    {
        // The mapping is kept whether or not the account is observed.
        _orderAccounts[(order.ClientId, orderId)] = order.Account;
        if (Observing(order.Account) is { } observation)
            PublishTrading(observation, TradingEventKind.OpenOrder, order: ToBrokerOrder(orderId, contract, order, orderState, false));
    }

    public void openOrderEnd()
    {
        // No request id comes with this marker, so it is published for whichever observation is
        // active.
        if (Volatile.Read(ref _trading) is { } observation) PublishTrading(observation, TradingEventKind.OpenOrdersComplete);
    }

    public void orderStatus(int orderId, string status, decimal filled, decimal remaining, double avgFillPrice, long permId, int parentId, double lastFillPrice, int clientId, string whyHeld, double mktCapPrice)
    {
        // A status for an order never seen in openOrder, completedOrder or PlaceAsync maps to no
        // account and is dropped; last fill price and market cap price are not used.
        if (Observing(_orderAccounts.GetValueOrDefault((clientId, orderId))) is { } observation)
            PublishTrading(observation, TradingEventKind.OrderStatus, status: new BrokerOrderStatus
            {
                OrderId = orderId,
                PermanentId = permId,
                ClientId = clientId,
                ParentId = parentId,
                Status = status,
                Filled = filled,
                Remaining = remaining,
                AverageFillPrice = Price(avgFillPrice),
                WhyHeld = whyHeld
            });
    }

    public void completedOrder(Contract contract, Order order, OrderState orderState)
    {
        _orderAccounts[(order.ClientId, order.OrderId)] = order.Account;
        if (Observing(order.Account) is { } observation)
            PublishTrading(observation, TradingEventKind.OpenOrder, order: ToBrokerOrder(order.OrderId, contract, order, orderState, true));
        // A completed order carries its final state: published as its status, it replaces one missed while unobserved.
        orderStatus(order.OrderId, orderState.Status, order.FilledQuantity, order.TotalQuantity - order.FilledQuantity, double.MaxValue, order.PermId, order.ParentId, double.MaxValue, order.ClientId, "", 0);
    }

    public void completedOrdersEnd()
    {
        if (Volatile.Read(ref _trading) is { } observation) PublishTrading(observation, TradingEventKind.CompletedOrdersComplete);
    }

    public void execDetails(int reqId, Contract contract, Execution execution)
    {
        // Recorded even when unobserved, so a later commission report for this execution can still
        // be attributed.
        _executionAccounts[execution.ExecId] = execution.AcctNumber;
        if (Observing(execution.AcctNumber) is { } observation)
            PublishTrading(observation, TradingEventKind.Execution, execution: new BrokerExecution
            {
                ExecutionId = execution.ExecId,
                Account = execution.AcctNumber,
                Instrument = OfficialIbContractMapper.ToInstrument(contract),
                Side = execution.Side,
                Quantity = execution.Shares,
                Price = ToDecimal(execution.Price),
                PermanentId = execution.PermId,
                OrderId = execution.OrderId,
                ClientId = execution.ClientId,
                OrderReference = execution.OrderRef,
                Exchange = execution.Exchange,
                BrokerTime = execution.Time
            });
    }

    public void execDetailsEnd(int reqId)
    {
        // Only the active observation's own executions request completes it; an end marker from an
        // earlier request id is ignored.
        if (Volatile.Read(ref _trading) is { } observation && reqId == observation.ExecutionsRequestId)
            PublishTrading(observation, TradingEventKind.ExecutionsComplete);
    }

    public void commissionReport(CommissionReport commissionReport)
    {
        // Commissions for executions never seen are dropped; an unset realized P&L becomes null.
        if (Observing(_executionAccounts.GetValueOrDefault(commissionReport.ExecId)) is { } observation)
            PublishTrading(observation, TradingEventKind.Commission, commission: new BrokerCommission
            {
                ExecutionId = commissionReport.ExecId,
                Amount = ToDecimal(commissionReport.Commission),
                Currency = commissionReport.Currency,
                BrokerRealizedPnl = Price(commissionReport.RealizedPNL)
            });
    }

    /// <summary>
    /// The observed account, its generation, the connection key and the executions request id that
    /// marks the end of its snapshot.
    /// </summary>
    private sealed record TradingObservation(string Account, string Generation, string Connection, int ExecutionsRequestId);
}
