// Stand-in for TWS's streaming market data: quotes and trades (reqMktData), 5-second bars
// (reqRealTimeBars), tick-by-tick trades and market depth, all read each second from the
// instrument's walk, with TWS's per-account quotas.
using System.Globalization;
using IBApi;

namespace TwsStandIn;

internal sealed class Feeds
{
    private const int MaxTickers = 100, MaxDepth = 3, MaxTickByTick = 5;
    private readonly List<Feed> _feeds = [];

    public void Subscribe(Session s, Args a, Instrument inst, long now)
    {
        // Only the request id and the arguments read below are used. reqMktData's snapshot flag at
        // index 3 is ignored, so a snapshot request streams like a subscription. TWS instead sends
        // one set of ticks, then tickSnapshotEnd, and ends the request.
        var reqId = a.I(0);
        _feeds.RemoveAll(feed => feed.Owner == s && feed.Kind == a.Name && feed.RequestId == reqId);
        int Count() => _feeds.Count(feed => feed.Kind == a.Name);
        Feed? Refuse(int code, string message)
        {
            s.Error(reqId, code, message);
            return null;
        }

        // Tick-by-tick BidAsk and MidPoint requests are refused here with 321, while TWS streams
        // them through tickByTickBidAsk and tickByTickMidPoint. The numberOfTicks argument is also
        // ignored, where TWS first replays that many past ticks.
        var feed = a.Name switch
        {
            "reqMktData" when Count() >= MaxTickers => Refuse(101, $"Max number of tickers has been reached ({MaxTickers})."),
            "reqMktData" => new QuoteFeed(s, reqId, inst, a.S(2)),
            "reqRealTimeBars" when a.I(2) != 5 => Refuse(321, "Error validating request:-'rb' : cause - Invalid bar size, only 5 seconds is supported."),
            "reqRealTimeBars" when a.S(3) is not ("TRADES" or "MIDPOINT" or "BID" or "ASK") => Refuse(321, $"Error validating request:-'rb' : cause - Invalid whatToShow {a.S(3)}."),
            "reqRealTimeBars" => new BarFeed(s, reqId, inst, a.S(3), a.B(4)),
            "reqTickByTickData" when inst.IsIndex => Refuse(10189, "Failed to request tick-by-tick data: not available for indices."),
            "reqTickByTickData" when a.S(2) is not ("Last" or "AllLast") => Refuse(321, $"Error validating request:-'tbt' : cause - Unsupported tick type {a.S(2)}."),
            "reqTickByTickData" when Count() >= MaxTickByTick => Refuse(10190, $"Max number of tick-by-tick requests has been reached ({MaxTickByTick})."),
            "reqTickByTickData" => new TradeFeed(s, reqId, inst, a.S(2) == "Last" ? 1 : 2),
            "reqMktDepth" when inst.IsIndex => Refuse(10092, "Deep market data is not supported for this combination of security type/exchange."),
            "reqMktDepth" when Count() >= MaxDepth => Refuse(309, $"Max number ({MaxDepth}) of market depth requests has been reached."),
            _ => new DepthFeed(s, reqId, inst, a.I(2) is > 0 and <= 10 ? a.I(2) : 5, a.B(3)),
        };
        if (feed is null) return;
        _feeds.Add(feed);
        feed.Start(now);
    }

    public void Cancel(Session s, string kind, int reqId)
    {
        if (_feeds.RemoveAll(feed => feed.Owner == s && feed.Kind == kind && feed.RequestId == reqId) == 0)
            s.Error(reqId, 300, $"Can't find EId with tickerId:{reqId}");
    }

    public void Drop(Session s) => _feeds.RemoveAll(feed => feed.Owner == s);

    public void Step(long t)
    {
        foreach (var feed in _feeds) feed.Step(t);
    }
}

internal abstract class Feed(Session owner, string kind, int requestId, Instrument inst)
{
    private long _done;
    public Session Owner { get; } = owner;
    public string Kind { get; } = kind;
    public int RequestId { get; } = requestId;
    protected Instrument Inst { get; } = inst;

    public virtual void Start(long now) => _done = now;

    public void Step(long t)
    {
        if (t <= _done) return;
        _done = t;
        OnSecond(t);
    }

    protected abstract void OnSecond(long t);
    protected void Send(string name, params object?[] args) => Owner.Send(name, [RequestId, .. args]);
}

internal sealed class BarBuilder
{
    private double _turnover;
    public double Open, High, Low, Close;
    public decimal Volume;
    public int Count;

    public decimal Wap => Volume > 0 ? Math.Round((decimal)(_turnover / (double)Volume), 6) : (decimal)Close;

    public void Add(Tick tick)
    {
        if (Count++ == 0) Open = High = Low = tick.Price;
        (High, Low, Close) = (Math.Max(High, tick.Price), Math.Min(Low, tick.Price), tick.Price);
        Volume += tick.Size;
        _turnover += tick.Price * (double)tick.Size;
    }

    public static BarBuilder? Of(IEnumerable<Tick> ticks)
    {
        var bar = new BarBuilder();
        foreach (var tick in ticks) bar.Add(tick);
        return bar.Count > 0 ? bar : null;
    }
}

/// <summary>reqMktData: the day's snapshot, then bid/ask/sizes each second and every trade with
/// last, volume, timestamp (45) and, when asked by generic ticks 233/375, RT volume (48/77).</summary>
internal sealed class QuoteFeed(Session owner, int reqId, Instrument inst, string genericTicks) : Feed(owner, "reqMktData", reqId, inst)
{
    private readonly string[] _generic = genericTicks.Split(',', StringSplitOptions.TrimEntries);
    private BarBuilder _day = new();
    private long _sessionStart = -1;

    public override void Start(long now)
    {
        base.Start(now);
        if (Inst.Trading.Between(now - 10 * 86400, now + 1).LastOrDefault() is { End: > 0 } window)
        {
            _sessionStart = window.Start;
            if (Inst.LastTrade(window.Start) is { } close) Price(TickType.CLOSE, close.Price);
            foreach (var trade in Inst.Samples("TRADES", window.Start, Math.Min(window.End, now + 1), false)) _day.Add(trade);
            if (_day.Count > 0)
            {
                Price(TickType.OPEN, _day.Open);
                Price(TickType.HIGH, _day.High);
                Price(TickType.LOW, _day.Low);
            }
        }

        var last = Inst.LastTrade(now + 1);
        if (!Inst.IsIndex) Quote(Inst.IsOpen(now) ? now : last?.Time ?? now);
        if (last is { } l)
        {
            Price(TickType.LAST, l.Price);
            if (!Inst.IsIndex)
            {
                Send("tickSize", TickType.LAST_SIZE, l.Size);
                Send("tickSize", TickType.VOLUME, _day.Volume);
                Send("tickString", TickType.LAST_TIMESTAMP, l.Time.ToString(CultureInfo.InvariantCulture));
            }
        }

        Send("tickGeneric", TickType.HALTED, 0.0);
        // Only generic ticks 233, 236 and 375 are honoured. Any other generic tick in the list,
        // such as option volume (100), is dropped without a reply, while TWS serves the ones it
        // documents.
        if (_generic.Contains("236"))
        {
            Send("tickGeneric", TickType.SHORTABLE, 3.0);
            Send("tickSize", TickType.SHORTABLE_SHARES, Inst.Spec.Lot * 1000 * (1 + (int)(Inst.Hash(now / 86400, 5) % 5000)));
        }
    }

    protected override void OnSecond(long t)
    {
        if (!Inst.IsOpen(t)) return;
        var window = Inst.Trading.Between(t, t + 1)[0];
        if (window.Start != _sessionStart)
        {
            if (_day.Count > 0) Price(TickType.CLOSE, _day.Close);
            (_sessionStart, _day) = (window.Start, new BarBuilder());
        }

        if (!Inst.IsIndex) Quote(t);
        if (Inst.TradeAt(t) is not { } trade) return;
        var (first, high, low) = (_day.Count == 0, _day.High, _day.Low);
        _day.Add(trade);
        if (first) Price(TickType.OPEN, trade.Price);
        if (first || _day.High > high) Price(TickType.HIGH, _day.High);
        if (first || _day.Low < low) Price(TickType.LOW, _day.Low);
        Price(TickType.LAST, trade.Price);
        if (Inst.IsIndex) return;
        Send("tickSize", TickType.LAST_SIZE, trade.Size);
        Send("tickSize", TickType.VOLUME, _day.Volume);
        Send("tickString", TickType.LAST_TIMESTAMP, t.ToString(CultureInfo.InvariantCulture));
        var rt = string.Create(CultureInfo.InvariantCulture, $"{trade.Price};{trade.Size};{t * 1000};{_day.Volume};{_day.Wap:0.######};true");
        if (_generic.Contains("233")) Send("tickString", TickType.RT_VOLUME, rt);
        if (_generic.Contains("375")) Send("tickString", TickType.RT_TRD_VOLUME, rt);
    }

    private void Quote(long t)
    {
        var (bid, ask) = Inst.Quote(t);
        decimal bidSize = Inst.QuoteSize(t, 0, 1), askSize = Inst.QuoteSize(t, 0, 0);
        Price(TickType.BID, bid);
        Send("tickSize", TickType.BID_SIZE, bidSize);
        Price(TickType.ASK, ask);
        Send("tickSize", TickType.ASK_SIZE, askSize);
    }

    private void Price(int field, double price) => Send("tickPrice", field, price, new TickAttrib());
}

/// <summary>reqRealTimeBars: one bar per 5 seconds, stamped with its start, sent once it ends;
/// a quiet open market gives a flat bar.</summary>
internal sealed class BarFeed(Session owner, int reqId, Instrument inst, string whatToShow, bool regularHours) : Feed(owner, "reqRealTimeBars", reqId, inst)
{
    private double _close;

    public override void Start(long now)
    {
        base.Start(now);
        _close = Inst.LastTrade(now + 1)?.Price ?? 0;
    }

    protected override void OnSecond(long t)
    {
        if (t % 5 != 0) return;
        var bar = BarBuilder.Of(Inst.Samples(whatToShow, t - 5, t, regularHours));
        if (bar is null && (_close <= 0 || !Inst.IsOpen(t - 1) || (regularHours && !Inst.Liquid.IsOpen(t - 1)))) return;
        bar ??= new BarBuilder { Open = _close, High = _close, Low = _close, Close = _close };
        Send("realtimeBar", t - 5, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, bar.Wap, bar.Count);
        _close = bar.Close;
    }
}

/// <summary>reqTickByTickData Last/AllLast: every trade as it prints.</summary>
internal sealed class TradeFeed(Session owner, int reqId, Instrument inst, int tickType) : Feed(owner, "reqTickByTickData", reqId, inst)
{
    protected override void OnSecond(long t)
    {
        if (Inst.IsOpen(t) && Inst.TradeAt(t) is { } trade)
            Send("tickByTickAllLast", tickType, t, trade.Price, trade.Size, new TickAttribLast(), Inst.TradeExchange, "");
    }
}

/// <summary>reqMktDepth: a book of up to numRows levels a side (bid side 1, ask side 0), kept
/// valid by position: updates in place, inserts at the end, deletes from the end; empty when closed.</summary>
internal sealed class DepthFeed(Session owner, int reqId, Instrument inst, int rows, bool smartDepth) : Feed(owner, "reqMktDepth", reqId, inst)
{
    private readonly List<(double Price, decimal Size)> _bids = [], _asks = [];

    public override void Start(long now)
    {
        base.Start(now);
        OnSecond(now);
    }

    protected override void OnSecond(long t)
    {
        var levels = Inst.IsOpen(t) ? Math.Max(1, rows - (int)(Inst.Hash(t / 10, 7) & 1)) : 0;
        var (bid, ask) = Inst.Quote(t);
        var increment = Inst.Increment(bid);
        Apply(_bids, 1, [.. Enumerable.Range(0, levels).Select(i => (Inst.Round(bid - i * increment), Inst.QuoteSize(t, i, 1)))]);
        Apply(_asks, 0, [.. Enumerable.Range(0, levels).Select(i => (Inst.Round(ask + i * increment), Inst.QuoteSize(t, i, 0)))]);
    }

    private void Apply(List<(double Price, decimal Size)> book, int side, List<(double Price, decimal Size)> target)
    {
        for (var i = 0; i < target.Count; i++)
        {
            if (i < book.Count && book[i] == target[i]) continue;
            Row(i, i < book.Count ? 1 : 0, side, target[i]);
            if (i < book.Count) book[i] = target[i];
            else book.Add(target[i]);
        }

        for (var i = book.Count - 1; i >= target.Count; i--)
        {
            Row(i, 2, side, book[i]);
            book.RemoveAt(i);
        }
    }

    private void Row(int position, int operation, int side, (double Price, decimal Size) row)
    {
        if (smartDepth) Send("updateMktDepthL2", position, Inst.TradeExchange, operation, side, row.Price, row.Size, true);
        else Send("updateMktDepth", position, operation, side, row.Price, row.Size);
    }
}
