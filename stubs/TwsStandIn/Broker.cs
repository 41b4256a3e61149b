// Stand-in for TWS's order management and the paper account behind it: orders (MKT, LMT, STP,
// TRAIL; brackets by ParentId and Transmit; OCA groups) filled against the walk's own bid/ask, up
// to the size quoted there, executions and commissions, positions, account values, portfolio and PnL.
using System.Globalization;
using IBApi;

namespace TwsStandIn;

internal sealed class Broker
{
    private readonly InstrumentTable _table;
    private readonly Func<List<Session>> _sessions;
    private readonly Dictionary<string, double> _cash;
    private readonly List<Placed> _orders = [];
    private readonly Dictionary<int, int> _lastOrderId = [];
    private readonly Dictionary<int, Holding> _holdings = [];
    private readonly List<(Contract Contract, Execution Execution, CommissionReport Report)> _executions = [];
    private readonly List<PnlRequest> _pnl = [];
    private long _nextPermId;

    public Broker(InstrumentTable table, int seed, Func<List<Session>> sessions)
    {
        (_table, _sessions) = (table, sessions);
        AccountId = $"DU{1000000 + (long)(Instrument.Mix((ulong)seed) % 9000000)}";
        _cash = new Dictionary<string, double>(table.File.Account.Cash);
        _nextPermId = 100000000 + (long)(Instrument.Mix((ulong)seed + 1) % 800000000);
    }

    public string AccountId { get; }
    private string BaseCurrency => _table.File.Account.BaseCurrency;

    public int NextOrderId(int clientId) => _lastOrderId.GetValueOrDefault(clientId) + 1;

    private Session? Owner(Placed order) => _sessions().FirstOrDefault(s => s.ClientId == order.Order.ClientId);
    private Placed? Find(int clientId, int orderId) => _orders.FirstOrDefault(o => o.Order.ClientId == clientId && o.Order.OrderId == orderId);

    public void Place(Session s, int id, Instrument inst, string exchange, Order order, long now)
    {
        var account = order.Account.Trim().Length == 0 ? AccountId : order.Account.Trim();
        string? reason = inst.IsIndex ? "Index contracts are not tradable"
            : order.Action is not ("BUY" or "SELL") ? $"Invalid action '{order.Action}'"
            : order.TotalQuantity <= 0 || order.TotalQuantity != decimal.Truncate(order.TotalQuantity) ? $"Invalid order quantity {order.TotalQuantity}"
            : account != AccountId ? $"The account '{account}' is not managed by this connection"
            : order.OrderType switch
            {
                "MKT" => null,
                "LMT" => Set(order.LmtPrice) ? null : "Limit price is missing",
                "STP" => Set(order.AuxPrice) ? null : "Stop price is missing",
                "TRAIL" => Set(order.AuxPrice) || Set(order.TrailingPercent) ? null : "Trailing amount is missing",
                _ => $"Unsupported order type '{order.OrderType}'",
            };
        if (reason is null && order.ParentId != 0 && Find(s.ClientId, id) is null && Find(s.ClientId, order.ParentId) is not { Terminal: false })
            reason = $"Parent order {order.ParentId} is not found or not working";
        if (reason is not null)
        {
            s.Error(id, 201, $"Order rejected - reason:{reason}");
            return;
        }

        if ((order.OrderType == "LMT" && !OnIncrement(inst, order.LmtPrice)) || (order.OrderType == "STP" && !OnIncrement(inst, order.AuxPrice)))
        {
            s.Error(id, 110, "The price does not conform to the minimum price variation for this contract.");
            return;
        }

        (order.OrderId, order.ClientId, order.Account) = (id, s.ClientId, account);
        if (Find(s.ClientId, id) is { } existing)
        {
            if (existing.Terminal)
            {
                s.Error(id, 104, $"Can't modify a filled order (order {id} is {existing.Status}).");
                return;
            }

            if (existing.Inst != inst)
            {
                s.Error(id, 105, "Order being modified does not match original order.");
                return;
            }

            (order.PermId, order.FilledQuantity) = (existing.Order.PermId, existing.Filled);
            (existing.Order, existing.Trail) = (order, null);
            if (existing.Status.Length > 0) Report(existing);
        }
        else
        {
            if (id <= _lastOrderId.GetValueOrDefault(s.ClientId))
            {
                s.Error(id, 103, $"Duplicate order id {id}.");
                return;
            }

            _lastOrderId[s.ClientId] = id;
            order.PermId = ++_nextPermId;
            _orders.Add(new Placed(order, inst, inst.Contract(exchange)));
        }

        // Held (Transmit false) orders wait; the first transmitted one sends its parent and siblings.
        if (!order.Transmit) return;
        var placed = Find(s.ClientId, id)!;
        var root = order.ParentId != 0 ? Find(s.ClientId, order.ParentId)! : placed;
        foreach (var held in _orders.Where(o => o.Order.ClientId == s.ClientId && o.Status.Length == 0 && (o == root || o.Order.ParentId == root.Order.OrderId)).OrderBy(o => o.Order.OrderId).ToArray())
        {
            held.Status = held.Order.ParentId != 0 && Find(s.ClientId, held.Order.ParentId)?.Status != "Filled" ? "PreSubmitted" : "Submitted";
            Report(held);
        }

        Match(now);
    }

    private static bool Set(double value) => value is > 0 and < double.MaxValue;

    private static bool OnIncrement(Instrument inst, double price)
        => Math.Abs(price / inst.Increment(price) - Math.Round(price / inst.Increment(price))) < 1e-6;

    public void Cancel(Session s, int id, long now)
    {
        var order = Find(s.ClientId, id);
        if (order is null)
            s.Error(id, 135, $"Can't find order with id = {id}");
        else if (order.Terminal)
            s.Error(id, 161, $"Cancel attempted when order is not in a cancellable state. Order permId = {order.Order.PermId}");
        else
        {
            CancelOrder(order, now);
            s.Error(id, 202, "Order Canceled - reason:");
        }
    }

    private void CancelOrder(Placed order, long now)
    {
        (order.Status, order.CompletedTime) = ("Cancelled", Time(now));
        Report(order);
        // The children of an order that filled in part stay: they cover the filled quantity.
        foreach (var child in _orders.Where(o => order.Filled == 0 && o.Order.ClientId == order.Order.ClientId && o.Order.ParentId == order.Order.OrderId && !o.Terminal).ToArray())
            CancelOrder(child, now);
    }

    private void Report(Placed order)
    {
        if (Owner(order) is not { } s) return;
        s.Send("openOrder", order.Order.OrderId, order.Contract, order.Order, order.State);
        StatusTo(s, order);
    }

    private static void StatusTo(Session s, Placed o)
        => s.Send("orderStatus", o.Order.OrderId, o.Status, o.Filled, o.Order.TotalQuantity - o.Filled, o.AverageFill, o.Order.PermId, o.Order.ParentId, o.LastFill, o.Order.ClientId, "", 0.0);

    public void OpenOrders(Session s, bool allClients)
    {
        foreach (var order in _orders.Where(o => o.Working && (allClients || o.Order.ClientId == s.ClientId)))
        {
            s.Send("openOrder", order.Order.OrderId, order.Contract, order.Order, order.State);
            StatusTo(s, order);
        }

        s.Send("openOrderEnd");
    }

    public void CompletedOrders(Session s)
    {
        foreach (var order in _orders.Where(o => o.Terminal))
            s.Send("completedOrder", order.Contract, order.Order, order.State);
        s.Send("completedOrdersEnd");
    }

    public void Executions(Session s, int reqId, ExecutionFilter filter)
    {
        var since = History.TryParseTime(filter.Time, TimeZoneInfo.Utc, 0, out var t) ? t : 0;
        foreach (var (contract, execution, report) in _executions.Where(e =>
                     (filter.ClientId == 0 || e.Execution.ClientId == filter.ClientId) && Same(filter.AcctCode, e.Execution.AcctNumber)
                     && Same(filter.Symbol, e.Contract.Symbol) && Same(filter.SecType, e.Contract.SecType) && Same(filter.Exchange, e.Execution.Exchange)
                     && Same(filter.Side, e.Execution.Side == "BOT" ? "BUY" : "SELL")
                     && (since == 0 || History.TryParseTime(e.Execution.Time, TimeZoneInfo.Utc, 0, out var at) && at >= since)))
        {
            s.Send("execDetails", reqId, contract, execution);
            s.Send("commissionReport", report);
        }

        s.Send("execDetailsEnd", reqId);
    }

    private static bool Same(string filter, string value) => string.IsNullOrWhiteSpace(filter) || filter.Trim().Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Each second: working orders meet the bid/ask, then PnL and (every 10 s) account updates go out.</summary>
    public void Step(long t)
    {
        Match(t);
        foreach (var request in _pnl) SendPnl(request, t);
        if (t % 10 == 0)
            foreach (var s in _sessions().Where(s => s.AccountUpdates)) SendAccount(s, t);
    }

    private void Match(long t)
    {
        foreach (var order in _orders.Where(o => o.Working).ToArray())
        {
            if (!order.Working || !order.Inst.IsOpen(t)) continue;
            var parent = order.Order.ParentId != 0 ? Find(order.Order.ClientId, order.Order.ParentId) : null;
            if (parent is { Working: true }) continue;
            var (bid, ask) = order.Inst.Quote(t);
            var o = order.Order;
            var buy = o.Action == "BUY";
            var price = buy ? ask : bid;
            var fills = o.OrderType switch
            {
                "MKT" => true,
                "LMT" => buy ? ask <= o.LmtPrice + 1e-9 : bid >= o.LmtPrice - 1e-9,
                "STP" => buy ? ask >= o.AuxPrice - 1e-9 : bid <= o.AuxPrice + 1e-9,
                _ => Trail(order, buy, price),
            };
            if (fills) Fill(order, price, t);
        }
    }

    private static bool Trail(Placed order, bool buy, double price)
    {
        var o = order.Order;
        var amount = Set(o.AuxPrice) ? o.AuxPrice : price * o.TrailingPercent / 100;
        var stop = order.Trail ?? (Set(o.TrailStopPrice) ? o.TrailStopPrice : buy ? price + amount : price - amount);
        order.Trail = o.TrailStopPrice = buy ? Math.Min(stop, price + amount) : Math.Max(stop, price - amount);
        return buy ? price >= order.Trail - 1e-9 : price <= order.Trail + 1e-9;
    }

    private void Fill(Placed order, double price, long t)
    {
        var (o, inst) = (order.Order, order.Inst);
        // At most the size quoted on that side; the rest stays working.
        var quantity = Math.Min(o.TotalQuantity - order.Filled, inst.QuoteSize(t, 0, o.Action == "BUY" ? 0 : 1));
        var signed = o.Action == "BUY" ? quantity : -quantity;
        var holding = _holdings.TryGetValue(inst.ConId, out var h) ? h : _holdings[inst.ConId] = new Holding(inst, order.Contract);
        var realized = holding.Apply(signed, price);
        var rates = inst.Spec.Commission;
        // Commission comes only from the instrument spec's three rates: the larger of the minimum
        // and a per-unit charge plus a share of notional. It is not IBKR's fixed or tiered
        // schedule with exchange and regulatory fees. For example, rates (0.005, 0, 1) on 100
        // units give max(1, 0.5) = 1.00.
        var commission = Math.Round(Math.Max(rates[2], rates[0] * (double)quantity + rates[1] * price * (double)quantity * inst.Multiplier), 2);
        holding.Realized += realized - commission;
        var currency = inst.Spec.Currency;
        _cash[currency] = _cash.GetValueOrDefault(currency) - commission + (inst.Spec.SecType == "FUT" ? realized : -(double)signed * price * inst.Multiplier);

        order.AverageFill = (order.AverageFill * (double)order.Filled + price * (double)quantity) / (double)(order.Filled + quantity);
        (order.Filled, o.FilledQuantity, order.LastFill) = (order.Filled + quantity, order.Filled + quantity, price);
        if (order.Filled == o.TotalQuantity) (order.Status, order.CompletedTime) = ("Filled", Time(t));
        var execution = new Execution
        {
            OrderId = o.OrderId, ClientId = o.ClientId, ExecId = $"{o.PermId:x8}.{_executions.Count + 1:x8}.01.01", Time = Time(t),
            AcctNumber = o.Account, Exchange = inst.TradeExchange, Side = o.Action == "BUY" ? "BOT" : "SLD", Shares = quantity, Price = price,
            PermId = o.PermId, CumQty = order.Filled, AvgPrice = order.AverageFill, OrderRef = o.OrderRef,
        };
        var report = new CommissionReport
        {
            ExecId = execution.ExecId, Commission = commission, Currency = currency, RealizedPNL = realized != 0 ? Math.Round(realized - commission, 2) : double.MaxValue,
        };
        _executions.Add((order.Contract, execution, report));
        if (Owner(order) is { } owner)
        {
            owner.Send("execDetails", -1, order.Contract, execution);
            Report(order);
            owner.Send("commissionReport", report);
        }

        foreach (var child in _orders.Where(c => c.Order.ClientId == o.ClientId && c.Order.ParentId == o.OrderId && c.Status == "PreSubmitted"))
        {
            child.Status = "Submitted";
            Report(child);
        }

        // OcaType is never read: siblings are cancelled only once this order has filled in full.
        // In TWS, OCA types 2 and 3 instead reduce the siblings' quantities with each partial
        // fill.
        if (o.OcaGroup.Length > 0 && order.Terminal)
            foreach (var sibling in _orders.Where(c => c != order && !c.Terminal && c.Status.Length > 0 && c.Order.OcaGroup == o.OcaGroup && c.Order.Account == o.Account).ToArray())
                CancelOrder(sibling, t);

        foreach (var s in _sessions())
        {
            if (s.Positions) s.Send("position", AccountId, holding.Contract, holding.Quantity, holding.AverageCost);
            if (s.AccountUpdates) SendAccount(s, t);
        }
    }

    public void Positions(Session s, long now)
    {
        s.Positions = true;
        foreach (var holding in _holdings.Values.Where(h => h.Quantity != 0))
            s.Send("position", AccountId, holding.Contract, holding.Quantity, holding.AverageCost);
        s.Send("positionEnd");
    }

    public void AccountUpdates(Session s, bool subscribe, string account, long now)
    {
        if (subscribe && account.Trim().Length > 0 && account.Trim() != AccountId)
        {
            s.Error(-1, 321, $"Error validating request:-'ad' : cause - The account code {account} is not valid.");
            return;
        }

        s.AccountUpdates = subscribe;
        if (!subscribe) return;
        SendAccount(s, now);
        s.Send("accountDownloadEnd", AccountId);
    }

    private double Fx(string currency) => _table.File.Fx.GetValueOrDefault(currency, 1);

    private void SendAccount(Session s, long now)
    {
        double cash = _cash.Sum(c => c.Value * Fx(c.Key)), stocks = 0, futures = 0, margin = 0, realized = 0, unrealized = 0;
        foreach (var h in _holdings.Values)
        {
            var (mark, fx) = (h.Inst.Mark(now), Fx(h.Inst.Spec.Currency));
            var value = (double)h.Quantity * mark * h.Inst.Multiplier;
            if (h.Inst.Spec.SecType == "FUT") futures += h.Unrealized(mark) * fx;
            else stocks += value * fx;
            (margin, realized, unrealized) = (margin + Math.Abs(value) * h.Inst.Spec.Margin * fx, realized + h.Realized * fx, unrealized + h.Unrealized(mark) * fx);
            if (h.Quantity != 0 || h.Realized != 0)
                s.Send("updatePortfolio", h.Contract, h.Quantity, Math.Round(mark, 6), Math.Round(value, 2), h.AverageCost, Math.Round(h.Unrealized(mark), 2), Math.Round(h.Realized, 2), AccountId);
        }

        var net = cash + stocks + futures;
        // Margin is a fixed share of each position's value taken from the instrument spec,
        // maintenance is a fixed 80% of initial, and buying power is four times available funds.
        // TWS works these out from its own margin rules for each product and account.
        var values = new List<(string, double, string)>
        {
            ("NetLiquidation", net, BaseCurrency), ("EquityWithLoanValue", net, BaseCurrency), ("TotalCashValue", cash, BaseCurrency),
            ("GrossPositionValue", Math.Abs(stocks), BaseCurrency), ("InitMarginReq", margin, BaseCurrency), ("MaintMarginReq", margin * 0.8, BaseCurrency),
            ("AvailableFunds", net - margin, BaseCurrency), ("ExcessLiquidity", net - margin * 0.8, BaseCurrency), ("BuyingPower", (net - margin) * 4, BaseCurrency),
            ("RealizedPnL", realized, BaseCurrency), ("UnrealizedPnL", unrealized, BaseCurrency), ("CashBalance", cash, "BASE"), ("TotalCashBalance", cash, "BASE"),
        };
        values.AddRange(_cash.Select(c => ("CashBalance", c.Value, c.Key)));
        values.AddRange(_cash.Keys.Select(c => ("ExchangeRate", Fx(c), c)));
        s.Send("updateAccountValue", "AccountCode", AccountId, "", AccountId);
        s.Send("updateAccountValue", "AccountType", "INDIVIDUAL", "", AccountId);
        s.Send("updateAccountValue", "AccountReady", "true", "", AccountId);
        foreach (var currency in _cash.Keys.Prepend(BaseCurrency).Distinct())
            s.Send("updateAccountValue", "Currency", currency, currency, AccountId);
        foreach (var (key, value, currency) in values)
            s.Send("updateAccountValue", key, value.ToString("0.00", CultureInfo.InvariantCulture), currency, AccountId);
        s.Send("updateAccountTime", DateTimeOffset.FromUnixTimeSeconds(now).ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    public void SubscribePnl(Session s, int reqId, string account, int? conId, long now)
    {
        if (account.Trim() != AccountId)
        {
            s.Error(reqId, 321, $"Error validating request:-'pnl' : cause - The account code {account} is not valid.");
            return;
        }

        _pnl.RemoveAll(p => p.Owner == s && p.RequestId == reqId);
        var request = new PnlRequest(s, reqId, conId);
        _pnl.Add(request);
        SendPnl(request, now);
    }

    public void CancelPnl(Session s, int reqId) => _pnl.RemoveAll(p => p.Owner == s && p.RequestId == reqId);

    public void Drop(Session s)
    {
        _pnl.RemoveAll(p => p.Owner == s);
    }

    /// <summary>In the base currency; daily PnL counts since the stand-in started (realized, net of
    /// commissions, plus unrealized).</summary>
    private void SendPnl(PnlRequest request, long now)
    {
        var holdings = _holdings.Values.Where(h => request.ConId is null || h.Inst.ConId == request.ConId).ToArray();
        var marks = holdings.Select(h => (h, mark: h.Inst.Mark(now), fx: Fx(h.Inst.Spec.Currency))).ToArray();
        var unrealized = Math.Round(marks.Sum(m => m.h.Unrealized(m.mark) * m.fx), 2);
        var realized = Math.Round(marks.Sum(m => m.h.Realized * m.fx), 2);
        object?[] args = request.ConId is null
            ? [request.RequestId, realized + unrealized, unrealized, realized]
            : [request.RequestId, holdings.Sum(h => h.Quantity), realized + unrealized, unrealized, realized,
               Math.Round(marks.Sum(m => (double)m.h.Quantity * m.mark * m.h.Inst.Multiplier * m.fx), 2)];
        var key = string.Join('|', args);
        if (key == request.LastSent) return;
        request.LastSent = key;
        request.Owner.Send(request.ConId is null ? "pnl" : "pnlSingle", args);
    }

    private static string Time(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyyMMdd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    private sealed class Placed(Order order, Instrument inst, Contract contract)
    {
        public Order Order { get; set; } = order;
        public Instrument Inst { get; } = inst;
        public Contract Contract { get; } = contract;
        /// <summary>Empty while held (not transmitted).</summary>
        public string Status { get; set; } = "";
        public decimal Filled { get; set; }
        public double AverageFill { get; set; }
        public double LastFill { get; set; }
        public double? Trail { get; set; }
        public string CompletedTime { get; set; } = "";
        public bool Terminal => Status is "Filled" or "Cancelled";
        public bool Working => Status is "Submitted" or "PreSubmitted";
        public OrderState State => new() { Status = Status, CompletedTime = CompletedTime, CompletedStatus = Terminal ? Status : "" };
    }

    private sealed class Holding(Instrument inst, Contract contract)
    {
        public Instrument Inst { get; } = inst;
        public Contract Contract { get; } = contract;
        public decimal Quantity { get; private set; }
        public double AveragePrice { get; private set; }
        public double Realized { get; set; }
        public double AverageCost => Math.Round(AveragePrice * Inst.Multiplier, 6);
        public double Unrealized(double mark) => (mark - AveragePrice) * (double)Quantity * Inst.Multiplier;

        /// <summary>Adds a signed fill; returns the PnL it realizes.</summary>
        public double Apply(decimal signed, double price)
        {
            if (Quantity == 0 || Math.Sign(Quantity) == Math.Sign(signed))
            {
                AveragePrice = (AveragePrice * (double)Math.Abs(Quantity) + price * (double)Math.Abs(signed)) / (double)Math.Abs(Quantity + signed);
                Quantity += signed;
                return 0;
            }

            var closed = Math.Min(Math.Abs(Quantity), Math.Abs(signed));
            var realized = (price - AveragePrice) * (double)closed * Inst.Multiplier * Math.Sign(Quantity);
            Quantity += signed;
            if (Quantity == 0) AveragePrice = 0;
            else if (Math.Sign(Quantity) == Math.Sign(signed)) AveragePrice = price;
            return realized;
        }
    }

    private sealed class PnlRequest(Session owner, int requestId, int? conId)
    {
        public Session Owner { get; } = owner;
        public int RequestId { get; } = requestId;
        public int? ConId { get; } = conId;
        public string LastSent { get; set; } = "";
    }
}
