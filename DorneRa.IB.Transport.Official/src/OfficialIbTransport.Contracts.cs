/*
 * Request-and-reply lookups against TWS: symbol search, contract details, market rules, historical
 * bars and historical ticks. RequestAsync sends a request under an id, and the EWrapper callbacks
 * below add each reply item to that id and complete it when TWS sends its end marker or a batch
 * flagged done. Market rules are the exception: their replies name the rule, so waits are kept in
 * _marketRules by rule id and shared by concurrent callers. Prices pass through ToDecimal, so
 * unset or non-finite values become zero.
 */
using System.Collections.Concurrent;
using IBApi;

namespace DorneRa.IB.Transport.Official;

public sealed partial class OfficialIbTransport
{
    // Market rule replies carry the rule id, not a request id, so their waits are kept by rule.
    private readonly ConcurrentDictionary<int, PendingRequest> _marketRules = new();

    /// <summary>
    /// TWS answers a symbol search with one callback holding every match, which also completes the
    /// request.
    /// </summary>
    public async Task<IReadOnlyList<ContractDescription>> SearchAsync(string pattern, CancellationToken cancellationToken)
        => (await RequestAsync((client, id) => client.reqMatchingSymbols(id, pattern), cancellationToken).ConfigureAwait(false))
            .Cast<ContractDescription>().ToArray();

    /// <summary>
    /// Each contractDetails callback adds one candidate and contractDetailsEnd completes, so an
    /// ambiguous contract yields several entries.
    /// </summary>
    public async Task<IReadOnlyList<ContractDetails>> ResolveManyAsync(Contract contract, CancellationToken cancellationToken)
        => (await RequestAsync((client, id) => client.reqContractDetails(id, contract), cancellationToken).ConfigureAwait(false))
            .Cast<ContractDetails>().ToArray();

    public async Task<IReadOnlyList<PriceIncrement>> RequestMarketRuleAsync(int marketRuleId, CancellationToken cancellationToken)
    {
        // A missing connection fails here, before any wait is registered.
        var connection = RequireConnection();
        PendingRequest pending;
        // The lock makes lookup and send one step, so two callers for the same rule cannot both
        // send reqMarketRule; the concurrent dictionary alone would not prevent that race.
        lock (_marketRules)
        {
            // Concurrent resolves of contracts sharing a rule wait on the one request in flight.
            if (!_marketRules.TryGetValue(marketRuleId, out pending!))
            {
                pending = _marketRules[marketRuleId] = new PendingRequest();
                connection.Client.reqMarketRule(marketRuleId);
            }
        }
        try
        {
            // Bounded by RequestTimeout and the token; a timeout or cancellation ends only this
            // caller's wait, while others sharing the same request keep waiting.
            return (await pending.Completion.Task.WaitAsync(RequestTimeout, cancellationToken).ConfigureAwait(false))
                .Cast<PriceIncrement>().ToArray();
        }
        finally
        {
            // On success marketRule has already removed the entry; this covers timeout,
            // cancellation and failure so the next call sends a fresh request, and the identity
            // check keeps a newer request's entry from being dropped.
            lock (_marketRules)
                if (_marketRules.TryGetValue(marketRuleId, out var current) && current == pending)
                    _marketRules.TryRemove(marketRuleId, out _);
        }
    }

    /// <summary>
    /// Prices go through ToDecimal, volume is truncated to long, and a delegate that sends
    /// cancelHistoricalData is handed to RequestAsync with the request.
    /// </summary>
    public async Task<IReadOnlyList<OfficialIbHistoricalBar>> RequestHistoricalDataAsync(
        Contract contract,
        OfficialIbHistoricalDataRequest request,
        CancellationToken cancellationToken)
        => (await RequestAsync(
                (client, id) => client.reqHistoricalData(id, contract, request.EndDateTime, request.Duration,
                    request.BarSize, request.WhatToShow, request.UseRegularTradingHours ? 1 : 0, request.DateFormat, false, null),
                cancellationToken,
                (client, id) => client.cancelHistoricalData(id)).ConfigureAwait(false))
            .Cast<Bar>()
            .Select(bar => new OfficialIbHistoricalBar
            {
                Time = bar.Time,
                Open = ToDecimal(bar.Open),
                High = ToDecimal(bar.High),
                Low = ToDecimal(bar.Low),
                Close = ToDecimal(bar.Close),
                Wap = bar.WAP,
                Volume = (long)bar.Volume,
                TradeCount = bar.Count
            })
            .ToArray();

    public async Task<OfficialIbHistoricalTicksResult> RequestHistoricalTicksAsync(
        Contract contract,
        OfficialIbHistoricalTicksRequest request,
        CancellationToken cancellationToken)
    {
        // Asks for at most 1000 ticks ending at EndDateTime with no start time; WhatToShow is
        // trimmed and upper-cased, so " trades " is sent as "TRADES".
        var ticks = await RequestAsync(
            (client, id) => client.reqHistoricalTicks(id, contract, string.Empty, request.EndDateTime, 1000,
                request.WhatToShow.Trim().ToUpperInvariant(), request.UseRegularTradingHours ? 1 : 0, request.IgnoreSize, null),
            cancellationToken).ConfigureAwait(false);
        // Replies are sorted into trades, bid/ask and midpoint lists by their runtime type.
        return new OfficialIbHistoricalTicksResult
        {
            Trades = ticks.OfType<HistoricalTickLast>().Select(tick => new OfficialIbHistoricalTradeTick
            {
                UnixTimeSeconds = tick.Time,
                Price = ToDecimal(tick.Price),
                Size = tick.Size,
                Exchange = tick.Exchange,
                SpecialConditions = tick.SpecialConditions,
                Unreported = tick.TickAttribLast.Unreported
            }).ToArray(),
            BidAsk = ticks.OfType<HistoricalTickBidAsk>().Select(tick => new OfficialIbHistoricalBidAskTick
            {
                UnixTimeSeconds = tick.Time,
                BidPrice = ToDecimal(tick.PriceBid),
                AskPrice = ToDecimal(tick.PriceAsk),
                BidSize = tick.SizeBid,
                AskSize = tick.SizeAsk
            }).ToArray(),
            Midpoints = ticks.OfType<HistoricalTick>().Select(tick => new OfficialIbHistoricalMidpointTick
            {
                UnixTimeSeconds = tick.Time,
                Price = ToDecimal(tick.Price)
            }).ToArray()
        };
    }

    /// <summary>
    /// Each wait is removed before it is failed, so a late marketRule reply for that rule finds
    /// nothing and is dropped.
    /// </summary>
    private void FailMarketRules(Exception exception)
    {
        foreach (var ruleId in _marketRules.Keys)
            if (_marketRules.TryRemove(ruleId, out var pending)) pending.Completion.TrySetException(exception);
    }

    /// <summary>
    /// A batch with done false leaves the request open for further batches of the same id.
    /// </summary>
    private void AddResults(int requestId, IEnumerable<object> items, bool done)
    {
        foreach (var item in items) AddResult(requestId, item);
        if (done) CompleteRequest(requestId);
    }

    // ---- EWrapper: contracts and history ----

    public void symbolSamples(int reqId, ContractDescription[] contractDescriptions)
        => AddResults(reqId, contractDescriptions, done: true);

    public void contractDetails(int reqId, ContractDetails contractDetails) => AddResult(reqId, contractDetails);

    public void contractDetailsEnd(int reqId) => CompleteRequest(reqId);

    /// <summary>
    /// A reply whose wait already ended by timeout or cancellation finds no entry and is discarded.
    /// </summary>
    public void marketRule(int marketRuleId, PriceIncrement[] priceIncrements)
    {
        if (_marketRules.TryRemove(marketRuleId, out var pending))
            pending.Completion.TrySetResult(priceIncrements);
    }

    public void historicalData(int reqId, Bar bar) => AddResult(reqId, bar);

    /// <summary>
    /// The start and end strings TWS reports are not used; the end marker only completes the
    /// request.
    /// </summary>
    public void historicalDataEnd(int reqId, string start, string end) => CompleteRequest(reqId);

    public void historicalTicks(int reqId, HistoricalTick[] ticks, bool done) => AddResults(reqId, ticks, done);

    public void historicalTicksBidAsk(int reqId, HistoricalTickBidAsk[] ticks, bool done) => AddResults(reqId, ticks, done);

    public void historicalTicksLast(int reqId, HistoricalTickLast[] ticks, bool done) => AddResults(reqId, ticks, done);
}
