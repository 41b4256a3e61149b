/*
 * Market data subscriptions and the callbacks that carry their data. Subscribing records the feed
 * kind under a fresh request id before the request goes out, and unsubscribing sends a cancel only
 * for ids still recorded on an open connection. Every callback, the one-second cadence tick and
 * flush barriers are stamped with the connection epoch, a transport-wide sequence and the UTC
 * receive time, then written to one measured queue read by ReadMarketEventsAsync. Because barriers
 * share that queue, FlushMarketEventsAsync returns once everything queued before it has been
 * consumed.
 */
using System.Collections.Concurrent;
using IBApi;
using DorneRa.Domain;
using DorneRa.Streaming;

namespace DorneRa.IB.Transport.Official;

public sealed partial class OfficialIbTransport
{
    /// <summary>
    /// Number of book rows requested per side for depth subscriptions.
    /// </summary>
    private const int DepthRows = 10;
    private readonly MeasuredCaptureQueue<OfficialIbMarketEvent> _market = new("official-market-callbacks");
    /// <summary>
    /// Request id to feed kind; removal on unsubscribe means a second unsubscribe of the same id
    /// sends nothing.
    /// </summary>
    private readonly ConcurrentDictionary<int, MarketFeed> _marketFeeds = new();
    /// <summary>
    /// Incremented for every published event, so the first event gets 1; it is not reset on
    /// reconnect.
    /// </summary>
    private long _marketSequence;

    public IAsyncEnumerable<OfficialIbMarketEvent> ReadMarketEventsAsync(CancellationToken cancellationToken)
        => _market.ReadAllAsync(cancellationToken);

    public async Task FlushMarketEventsAsync(CancellationToken cancellationToken, bool invalidateMarketFeeds)
    {
        // RunContinuationsAsynchronously keeps whoever completes the barrier from running this
        // caller's continuation inline on its own thread.
        var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PublishMarket(new OfficialIbMarketBarrier(barrier, invalidateMarketFeeds));
        // Cancelling stops only the wait; the barrier stays queued behind the earlier events.
        await barrier.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The generic tick list is chosen per contract; snapshot and regulatory snapshot are both off,
    /// so this is a streaming subscription.
    /// </summary>
    public Task<int> SubscribeMarketDataAsync(Contract contract, CancellationToken cancellationToken)
        => SubscribeAsync(MarketFeed.Quote, cancellationToken, (client, id) =>
            client.reqMktData(id, contract, OfficialIbMarketDataProfile.ResolveGenericTickList(contract), false, false, null));

    public Task UnsubscribeMarketDataAsync(int requestId, CancellationToken cancellationToken)
        => UnsubscribeAsync(requestId, (client, id) => client.cancelMktData(id));

    /// <summary>
    /// Five-second TRADES bars with the regular-hours-only flag off.
    /// </summary>
    public Task<int> SubscribeRealtimeBarsAsync(Contract contract, CancellationToken cancellationToken)
        => SubscribeAsync(MarketFeed.Bars, cancellationToken, (client, id) =>
            client.reqRealTimeBars(id, contract, 5, "TRADES", false, null));

    public Task UnsubscribeRealtimeBarsAsync(int requestId, CancellationToken cancellationToken)
        => UnsubscribeAsync(requestId, (client, id) => client.cancelRealTimeBars(id));

    /// <summary>
    /// Tick-by-tick "Last" trades with no historical ticks replayed and sizes kept.
    /// </summary>
    public Task<int> SubscribeTickByTickTradesAsync(Contract contract, CancellationToken cancellationToken)
        => SubscribeAsync(MarketFeed.Trades, cancellationToken, (client, id) =>
            client.reqTickByTickData(id, contract, "Last", 0, false));

    public Task UnsubscribeTickByTickTradesAsync(int requestId, CancellationToken cancellationToken)
        => UnsubscribeAsync(requestId, (client, id) => client.cancelTickByTickData(id));

    public Task<int> SubscribeMarketDepthAsync(Contract contract, CancellationToken cancellationToken)
        => SubscribeAsync(MarketFeed.Depth, cancellationToken, (client, id) =>
            client.reqMktDepth(id, contract, DepthRows, false, null));

    /// <summary>
    /// The false flag matches the isSmartDepth value used when subscribing.
    /// </summary>
    public Task UnsubscribeMarketDepthAsync(int requestId, CancellationToken cancellationToken)
        => UnsubscribeAsync(requestId, (client, id) => client.cancelMktDepth(id, false));

    /// <summary>
    /// The id is registered before the request goes out, so the first callback finds it; TWS sends
    /// no acknowledgement, and a refusal arrives later as an error on the same id.
    /// </summary>
    private Task<int> SubscribeAsync(MarketFeed feed, CancellationToken cancellationToken, Action<EClientSocket, int> send)
    {
        // Runs synchronously and returns a completed task; a missing connection throws before any
        // id is recorded.
        cancellationToken.ThrowIfCancellationRequested();
        var connection = RequireConnection();
        var requestId = NextRequestId();
        _marketFeeds[requestId] = feed;
        send(connection.Client, requestId);
        return Task.FromResult(requestId);
    }

    private Task UnsubscribeAsync(int requestId, Action<EClientSocket, int> cancel)
    {
        // Ids of a closed connection are already void at TWS; nothing is sent for them.
        if (_marketFeeds.TryRemove(requestId, out _) && _connection is { Closed: false } connection)
            cancel(connection.Client, requestId);
        return Task.CompletedTask;
    }

    private void PublishMarket(OfficialIbMarketTick tick)
    {
        // The source names the connection epoch, so events from different connections are
        // distinguishable even though the sequence runs across them.
        var ingress = new MarketIngressStamp(
            "official:" + ConnectionEpoch,
            Interlocked.Increment(ref _marketSequence),
            DateTimeOffset.UtcNow);
        _market.TryWrite(new OfficialIbMarketEvent(ingress, tick));
    }

    /// <summary>Queues a one-second clock tick while the connection lives.</summary>
    private async Task RunCadenceAsync(Connection connection)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // Ends when the connection's cadence token is cancelled; the resulting
            // OperationCanceledException is swallowed, so teardown does not fault this task.
            while (await timer.WaitForNextTickAsync(connection.Cadence.Token).ConfigureAwait(false))
                PublishMarket(new OfficialIbCadenceTick(DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// NaN, infinities and double.MaxValue, which the API uses for unset values, all become 0m; for
    /// example a tickPrice of double.MaxValue is published with Price 0.
    /// </summary>
    private static decimal ToDecimal(double value)
        => double.IsFinite(value) && value != double.MaxValue ? StableNumerics.ToDecimal(value) : 0m;

    // ---- EWrapper: market data ----

    public void tickPrice(int tickerId, int field, double price, TickAttrib attribs)
        => PublishMarket(new OfficialIbPriceTick { RequestId = tickerId, Field = field, Price = ToDecimal(price) });

    public void tickSize(int tickerId, int field, decimal size)
        => PublishMarket(new OfficialIbSizeTick { RequestId = tickerId, Field = field, Size = size });

    public void tickString(int tickerId, int field, string value)
        => PublishMarket(new OfficialIbStringTick { RequestId = tickerId, Field = field, Value = value });

    /// <summary>
    /// Generic values stay as raw doubles and do not pass through ToDecimal.
    /// </summary>
    public void tickGeneric(int tickerId, int field, double value)
        => PublishMarket(new OfficialIbGenericTick { RequestId = tickerId, Field = field, Value = value });

    /// <summary>
    /// The bar time is Unix seconds; volume is truncated to long while WAP is kept as the decimal
    /// given.
    /// </summary>
    public void realtimeBar(int reqId, long date, double open, double high, double low, double close, decimal volume, decimal WAP, int count)
        => PublishMarket(new OfficialIbRealtimeBarTick
        {
            RequestId = reqId,
            TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(date),
            Open = ToDecimal(open),
            High = ToDecimal(high),
            Low = ToDecimal(low),
            Close = ToDecimal(close),
            Wap = WAP,
            Volume = (long)volume,
            TradeCount = count
        });

    public void tickByTickAllLast(int reqId, int tickType, long time, double price, decimal size, TickAttribLast tickAttribLast, string exchange, string specialConditions)
        => PublishMarket(new OfficialIbTradeTick
        {
            RequestId = reqId,
            TickType = tickType,
            PastLimit = tickAttribLast.PastLimit,
            Unreported = tickAttribLast.Unreported,
            TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(time),
            Price = ToDecimal(price),
            Size = size,
            Exchange = exchange,
            SpecialConditions = specialConditions
        });

    /// <summary>
    /// Plain depth updates are forwarded as L2 updates with no market maker and smart depth off, so
    /// consumers see one depth tick type.
    /// </summary>
    public void updateMktDepth(int tickerId, int position, int operation, int side, double price, decimal size)
        => updateMktDepthL2(tickerId, position, string.Empty, operation, side, price, size, false);

    public void updateMktDepthL2(int tickerId, int position, string marketMaker, int operation, int side, double price, decimal size, bool isSmartDepth)
        => PublishMarket(new OfficialIbDepthTick
        {
            RequestId = tickerId,
            Position = position,
            Operation = operation,
            Side = side,
            Price = ToDecimal(price),
            Size = size,
            MarketMaker = marketMaker,
            IsSmartDepth = isSmartDepth
        });

    /// <summary>
    /// Stored per request id in _marketFeeds when subscribing.
    /// </summary>
    private enum MarketFeed
    {
        Quote,
        Bars,
        Trades,
        Depth,
    }
}
