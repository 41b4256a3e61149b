/*
 * Builds the shared test world: one connected session on account DU123, two Paris-listed stocks,
 * quotes, a buy-bracket draft and a reconciled bracket intent. Context replays generated portfolio
 * events through PortfolioProjection.Apply and trading events through a fresh TradingLedger. It
 * then packages both snapshots with the session, quotes for AIR at 50.5 and BNP at 60, and the Now
 * clock into an OrderRiskContext. Events are stamped Started, one minute before Now. The
 * stopStatus argument lets a test change only the stop leg's state.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Tests.Orders;

/// <summary>
/// A connected paper account on one IB connection, its portfolio and trading ledger built by
/// replaying broker events through PortfolioProjection and TradingLedger, optionally holding a
/// filled bracket (BUY 10 AIR at 50, target 55, stop 48).
/// </summary>
internal static class OrderFixture
{
    public const string Account = "DU123";
    /// <summary>
    /// 08:00 UTC is 09:00 in Paris in December, the start of the stocks' trading hours, so Started
    /// and Now fall one and two minutes into the session.
    /// </summary>
    public static readonly DateTimeOffset Connected = new(2026, 12, 15, 8, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Started = Connected.AddMinutes(1);
    public static readonly DateTimeOffset Now = Connected.AddMinutes(2);
    public static readonly BrokerSessionSnapshot Session = new()
    {
        State = BrokerConnectionState.Connected, Host = "127.0.0.1", Port = 7497, ClientId = 1,
        ConnectedAtUtc = Connected, ManagedAccounts = Account
    };
    /// <summary>
    /// The Key of this identity tags every fixture event, tying each one to the session above.
    /// </summary>
    public static readonly BrokerConnectionIdentity Connection = BrokerConnectionIdentity.From(Session);
    public static readonly ResolvedInstrument Air = Stock(1001, "AIR");
    public static readonly ResolvedInstrument Bnp = Stock(1002, "BNP");

    /// <summary>
    /// Trading and liquid hours cover only the fixture day, 09:00 to 17:30 Paris time; the
    /// scheduler test's close time derives from the 17:30 end.
    /// </summary>
    public static ResolvedInstrument Stock(int conId, string symbol) => new()
    {
        ConId = conId, Symbol = symbol, DisplaySymbol = symbol, SecurityType = "STK", Exchange = "SBF", Currency = "EUR",
        MinTick = 0.01m, TimeZoneId = "Europe/Paris",
        TradingHours = "20261215:0900-20261215:1730", LiquidHours = "20261215:0900-20261215:1730"
    };

    /// <summary>
    /// The quote is live, not halted and one second old at Now, with the ask at the given price and
    /// the bid two ticks below it, so BNP at 60 shows 59.98 / 60.
    /// </summary>
    public static InstrumentRuntimeState Market(ResolvedInstrument instrument, decimal price) => new()
    {
        Instrument = instrument, IsSubscribed = true, QuoteStatus = new InstrumentFeedStatus { State = InstrumentFeedStateKind.Live },
        Quote = new QuoteTick
        {
            TimestampUtc = Now.AddSeconds(-1), Bid = price - 0.02m, Ask = price, BidSize = 100, AskSize = 100, Last = price,
            HaltState = TradingHaltState.NotHalted
        }
    };

    /// <summary>
    /// Each draft buys 10 shares and expires eight hours after Now, inside the 24-hour entry-expiry
    /// limit the risk tests check.
    /// </summary>
    public static BracketDraft Draft(ResolvedInstrument instrument, decimal entry, decimal stop, decimal target) => new()
    {
        Account = Account, Instrument = instrument, Direction = OrderDirection.Buy, Quantity = 10, EntryLimit = entry,
        StopPrice = stop, TargetPrice = target, GoodTillUtc = Now.AddHours(8)
    };

    /// <summary>
    /// Reserves order ids 100 to 102 for the parent, target and stop legs that TradingEvents
    /// replays; the paper consent runs until one hour past Now, and a null policy falls back to a
    /// default TradingRiskPolicy.
    /// </summary>
    public static OrderIntent Bracket(TradingRiskPolicy? policy = null) => new()
    {
        Id = "IBO-air", State = OrderIntentState.Reconciled, Reconciliation = OrderReconciliationMethod.OperatorStructureV1,
        CreatedAtUtc = Started, UpdatedAtUtc = Started, TransmissionClaimedAtUtc = Started, Policy = policy ?? new(),
        PaperConfirmation = new PaperSessionConsent(Account, Connection, Now.AddHours(1)) { ConfirmedAtUtc = Started },
        Plan = new PreparedBracket
        {
            Draft = Draft(Air, 50m, 48m, 55m), Connection = Connection,
            Reservation = new OrderIdReservation { FirstOrderId = 100, Count = 3, ClientId = 1 }
        }
    };

    /// <summary>The account context; with a bracket, its three legs, fill and position are observed.</summary>
    public static OrderRiskContext Context(OrderIntent? bracket = null, string stopStatus = "PreSubmitted")
    {
        PortfolioSnapshot portfolio = new();
        // Each Apply returns a new snapshot, so the loop threads the result forward; the position
        // appears only when a bracket is given.
        foreach (var item in PortfolioEvents(bracket is not null)) portfolio = PortfolioProjection.Apply(portfolio, item);
        var ledger = new TradingLedger();
        foreach (var item in TradingEvents(bracket, stopStatus)) ledger.Apply(item);
        return new OrderRiskContext(Session, portfolio, ledger.Snapshot(), [Market(Air, 50.5m), Market(Bnp, 60m)], Now);
    }

    /// <summary>
    /// Every trading event defaults to generation t1; tests override it with `with`.
    /// </summary>
    public static TradingEvent Trading(TradingEventKind kind, DateTimeOffset at) => new()
    {
        Kind = kind, Account = Account, Connection = Connection.Key, Generation = "t1", ReceivedAtUtc = at
    };

    private static IEnumerable<PortfolioEvent> PortfolioEvents(bool position)
    {
        PortfolioEvent Event(PortfolioEventKind kind) => new()
        {
            Kind = kind, Account = Account, Connection = Connection.Key, Generation = "p1", ReceivedAtUtc = Started
        };
        // Number is parsed with the invariant culture and left null when the raw text does not
        // parse.
        AccountValue Value(string key, string raw, string currency = "EUR") => new()
        {
            Key = key, RawValue = raw, Currency = currency, Number = decimal.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null, ReceivedAtUtc = Started
        };
        yield return Event(PortfolioEventKind.SnapshotStarted);
        // AccountReady is sent with an empty currency, unlike the monetary values that default to
        // EUR.
        yield return Event(PortfolioEventKind.AccountValue) with { Value = Value("AccountReady", "true", "") };
        yield return Event(PortfolioEventKind.AccountValue) with { Value = Value("AvailableFunds", "50000") };
        yield return Event(PortfolioEventKind.AccountValue) with { Value = Value("RealizedPnL", "0") };
        yield return Event(PortfolioEventKind.AccountValue) with { Value = Value("UnrealizedPnL", "0") };
        // This 10 AIR at cost 50 matches the fill of the parent leg replayed into the ledger.
        if (position)
            yield return Event(PortfolioEventKind.Position) with { Position = new AccountPosition { Instrument = Air, Quantity = 10, AverageCost = 50m } };
        // Both end markers close the p1 snapshot, which the tests expect to turn the portfolio
        // Ready.
        yield return Event(PortfolioEventKind.ValuesComplete);
        yield return Event(PortfolioEventKind.PositionsComplete);
    }

    private static IEnumerable<TradingEvent> TradingEvents(OrderIntent? bracket, string stopStatus)
    {
        yield return Trading(TradingEventKind.SnapshotStarted, Started);
        if (bracket is not null)
        {
            // The intent arrives under its own command generation, separate from the broker's t1
            // events.
            yield return Trading(TradingEventKind.OrderIntentChanged, Started) with { Intent = bracket, Generation = "command:" + bracket.Id };
            // The permanent id is 9000 plus the order id, so the parent is 9100; the children name
            // 100 as parent and share an OCA group named after the intent with type 2, while the
            // parent has none.
            BrokerOrder Leg(int id, string side, string type, decimal? limit, decimal? stop, string status) =>
                new(id, 1, 9000 + id, id == 100 ? 0 : 100, Account, Air, side, type, "GTC", 10, limit, stop, null, "", bracket.Id, status, id == 100)
                { OcaGroup = id == 100 ? "" : bracket.Id, OcaType = id == 100 ? 0 : 2, Transmit = true };
            // Remaining drops to 0 once Filled or Cancelled and is otherwise 10 less the filled
            // amount, so the working target reports 10.
            BrokerOrderStatus Status(int id, string status, decimal filled) => new()
            {
                OrderId = id, PermanentId = 9000 + id, ClientId = 1, ParentId = id == 100 ? 0 : 100, Status = status,
                Filled = filled, Remaining = status is "Filled" or "Cancelled" ? 0 : 10 - filled
            };
            yield return Trading(TradingEventKind.OpenOrder, Started) with { Order = Leg(100, "BUY", "LMT", 50m, null, "Filled") };
            yield return Trading(TradingEventKind.OpenOrder, Started) with { Order = Leg(101, "SELL", "LMT", 55m, null, "Submitted") };
            // Only the stop leg takes stopStatus, so "Cancelled" leaves the filled position
            // without a working stop.
            yield return Trading(TradingEventKind.OpenOrder, Started) with { Order = Leg(102, "SELL", "STP", null, 48m, stopStatus) };
            yield return Trading(TradingEventKind.OrderStatus, Started) with { OrderStatus = Status(100, "Filled", 10) };
            yield return Trading(TradingEventKind.OrderStatus, Started) with { OrderStatus = Status(101, "Submitted", 0) };
            yield return Trading(TradingEventKind.OrderStatus, Started) with { OrderStatus = Status(102, stopStatus, 0) };
            // The single execution fills all 10 at 50 on permanent id 9100, the parent leg.
            yield return Trading(TradingEventKind.Execution, Started) with
            {
                Execution = new BrokerExecution
                {
                    ExecutionId = "E1.01", Account = Account, Instrument = Air, Side = "BOT", Quantity = 10, Price = 50m,
                    PermanentId = 9100, OrderId = 100, ClientId = 1, OrderReference = bracket.Id
                }
            };
        }
        // End markers come last so that every order and execution is in before the ledger turns
        // Ready.
        yield return Trading(TradingEventKind.OpenOrdersComplete, Started);
        yield return Trading(TradingEventKind.CompletedOrdersComplete, Started);
        yield return Trading(TradingEventKind.ExecutionsComplete, Started);
    }
}
