/*
 * Turns broker callbacks (diagnostics, quote, bar, trade and depth ticks) into published market
 * events, and turns a subscription request into broker feed subscriptions. Every callback carries
 * a request id, which the shared _routes map resolves to an instrument key and feed kind; the key
 * then selects the SubscriptionState in _subscriptions. Activation registers a route for each
 * request id the transport returns, rejection diagnostics may remove one, and reconnect
 * preparation clears them all. Ticks whose id has no route are dropped without publishing.
 * Capacity observers and the session snapshot are updated under _subscriptionsGate and
 * _snapshotGate respectively.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using IBApi;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient
    : IBrokerSessionClient, IBrokerPortfolioClient, IBrokerTradingClient, IBrokerOrderClient,
      IOrderedBrokerMarketClient, IMarketCaptureHealthProvider, IAsyncDisposable
{
    /// <summary>
    /// Enriches a diagnostic with its route's instrument and feed before queuing it. An error for a
    /// routed request also marks the feed as rejected on its subscription, and may teach the
    /// capacity trackers a quota limit.
    /// </summary>
    private ValueTask EmitDiagnosticAsync(IBrokerDiagnosticsEvent @event)
    {
        if (@event.RequestId is int requestId &&
            TryGetRoute(requestId, null, out var route))
        {
            // Only Error-severity events with a code count as rejections; warnings and info still
            // pass through to the routing step below.
            if (@event.ErrorCode is not null &&
                @event.Severity == BrokerDiagnosticSeverity.Error &&
                TryGetSubscription(@event.RequestId.Value, out var failedSubscription))
            {
                // Any coded error on the tick-by-tick feed gives up on it: removing the route
                // makes later ticks for that id miss in ApplyTradeAsync, and Tape is added to the
                // disabled feeds so later activations skip it.
                if (route.Kind == FeedKind.Trade)
                {
                    failedSubscription.PrecisionRejected = true;
                    _routes.TryRemove(@event.RequestId.Value, out _);
                    failedSubscription.Request = failedSubscription.Request with
                    {
                        DisabledOptionalFeeds = failedSubscription.Request.DisabledOptionalFeeds
                            .Append(BrokerFeedKind.Tape)
                            .Distinct()
                            .ToArray()
                    };
                    // The reconstructor falls back to RtVolume so trade reconstruction keeps going
                    // without tick-by-tick prints.
                    lock (failedSubscription.Transactions)
                    {
                        failedSubscription.Transactions.ChangeSource(MarketTradeSource.RtVolume, _timeProvider.GetUtcNow());
                    }
                }
                if (route.Kind == FeedKind.Depth)
                {
                    // Any coded depth error marks depth rejected, but only code 309 is recorded as
                    // a quota rejection, and that flag in turn drives the capacity observation
                    // below.
                    failedSubscription.DepthRejected = true;
                    failedSubscription.DepthQuotaRejected = @event.ErrorCode == 309;
                    _routes.TryRemove(requestId, out _);
                }
                // Unlike depth and tape, a quote rejection is recorded only for these four codes,
                // and the quote route is kept.
                if (route.Kind == FeedKind.Quote && @event.ErrorCode is 101 or 354 or 10089 or 10197)
                {
                    failedSubscription.QuoteRejected = true;
                }
                lock (_subscriptionsGate)
                {
                    // The rejected flags were set above, before these counts, so the failing
                    // subscription is not counted. For example, 4 subscriptions with market data
                    // ids, one of them the one just rejected with 101, report 3 to the quote
                    // tracker.
                    EnsureCapacityEpoch();
                    if (route.Kind == FeedKind.Quote && @event.ErrorCode == 101)
                    {
                        _quoteCapacity.ObserveQuotaRejection(_subscriptions.Values.Count(static s =>
                            s.MarketDataRequestId is not null && !s.QuoteRejected));
                    }
                    if (route.Kind == FeedKind.Depth && @event.ErrorCode == 309)
                    {
                        // The depth observation never goes below 3: with 1 active depth stream the
                        // tracker is told 3, with 5 it is told 5.
                        _depthCapacity.ObserveQuotaRejection(Math.Max(3,
                            _subscriptions.Values.Count(static s => s.DepthRequestId is not null && !s.DepthRejected)));
                    }
                    if (route.Kind == FeedKind.Trade && @event.ErrorCode == 10190)
                    {
                        _precisionCapacity.ObserveQuotaRejection(_subscriptions.Values.Count(static s =>
                            s.TickByTickRequestId is not null && !s.PrecisionRejected));
                    }
                }
            }

            // The route was read before any removal above, so the event is still enriched even
            // though the request id no longer routes.
            var routedEvent = @event with
            {
                InstrumentKey = string.IsNullOrWhiteSpace(@event.InstrumentKey)
                    ? route.InstrumentKey
                    : @event.InstrumentKey,
                Kind = @event.Kind == BrokerDiagnosticKind.Subscription
                    ? BrokerDiagnosticKind.Subscription
                    : @event.Kind,
                Source = GetFeedSource(route.Kind),
                Message = PrefixDiagnosticMessage(route.InstrumentDisplaySymbol, @event.Message)
            };
            return _diagnostics.Writer.WriteAsync(routedEvent);
        }

        // Events without a request id, or whose id has no route, are written unchanged.
        return _diagnostics.Writer.WriteAsync(@event);
    }

    private ValueTask ApplyPriceTickAsync(
        OfficialIbPriceTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(tick.RequestId, out var state))
        {
            return ValueTask.CompletedTask;
        }

        // Only a positive price confirms the quote feed; zero or negative prices are still applied
        // and published.
        if (tick.Price > 0.0m)
        {
            state.QuoteConfirmed = true;
        }

        // Locking state.Quote keeps concurrent ticks for the same instrument from interleaving
        // their Apply calls on the accumulator. The publish call starts inside the lock, but the
        // returned ValueTask is awaited by the caller after the lock is gone.
        lock (state.Quote)
        {
            var quote = state.Quote.Apply(state.Instrument.StableKey, tick);
            return PublishMarketAsync(new BrokerMarketEvent(ingress) { Quote = quote }, token);
        }
    }

    private ValueTask ApplySizeTickAsync(
        OfficialIbSizeTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(tick.RequestId, out var state))
        {
            return ValueTask.CompletedTask;
        }

        lock (state.Quote)
        {
            var quote = state.Quote.Apply(state.Instrument.StableKey, tick);
            return PublishMarketAsync(new BrokerMarketEvent(ingress) { Quote = quote }, token);
        }
    }

    private async ValueTask ApplyStringTickAsync(
        OfficialIbStringTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(tick.RequestId, out var state))
        {
            return;
        }

        // An await cannot sit inside a lock body, so the publish is started under the lock and
        // awaited after the lock is released.
        ValueTask publish;
        lock (state.Quote)
        {
            var quote = state.Quote.Apply(state.Instrument.StableKey, tick);
            publish = PublishMarketAsync(new BrokerMarketEvent(ingress) { Quote = quote }, token);
        }
        await publish;
    }

    private ValueTask ApplyGenericTickAsync(
        OfficialIbGenericTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(tick.RequestId, out var state))
        {
            return ValueTask.CompletedTask;
        }

        lock (state.Quote)
        {
            var quote = state.Quote.Apply(state.Instrument.StableKey, tick);
            return PublishMarketAsync(new BrokerMarketEvent(ingress) { Quote = quote }, token);
        }
    }

    private async ValueTask ApplyBarAsync(
        OfficialIbRealtimeBarTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        // The route must be a RealtimeBar route; an id that routes to another feed kind is
        // ignored.
        if (!TryGetRoute(tick.RequestId, FeedKind.RealtimeBar, out var route))
        {
            return;
        }

        // When trades are being reconstructed, a broker bar whose period the reconstructor already
        // completed is dropped, so each bar is published only once. A period in which nothing
        // traded first gets the reconstructor's filler bar at the last traded price, on the same
        // derived stream as the bars it closes.
        if (TryGetSubscription(tick.RequestId, out var state) &&
            state.Request.ReconstructTransactions)
        {
            RealtimeBarSnapshot? filler = null;
            // The filler is built under the lock but published outside it, because publishing is
            // awaited.
            lock (state.Transactions)
                if (state.Transactions.LastTradeSource is { } source)
                    filler = state.Transactions.EmptyInterval(tick.TimestampUtc, source, state.PrecisionConfirmed, nativeHadTrades: tick.Volume > 0);
            if (filler is not null)
                await PublishDerivedBarAsync(filler, ingress, token);
            lock (state.Transactions)
            {
                // A period the reconstructor has already closed is skipped only after any filler
                // bar for it has been published.
                if (state.Transactions.HasCompleteBar(tick.TimestampUtc))
                {
                    return;
                }
            }
        }

        // When no subscription is found, state is null and the bar is still published, with
        // BrokerBars as its source.
        await PublishMarketAsync(new BrokerMarketEvent(ingress)
        {
            Bar = new RealtimeBarSnapshot
            {
                InstrumentKey = route.InstrumentKey,
                TimestampUtc = tick.TimestampUtc,
                Open = tick.Open,
                High = tick.High,
                Low = tick.Low,
                Close = tick.Close,
                Wap = tick.Wap,
                Volume = tick.Volume,
                TradeCount = tick.TradeCount,
                // An index prints no trades: its bars are midpoint bars, the ones its session
                // markers read at the bell.
                Source = state?.Instrument.SecurityType == "IND" ? MarketTradeSource.Midpoint : MarketTradeSource.BrokerBars
            }
        }, token);
    }

    private ValueTask ApplyTradeAsync(
        OfficialIbTradeTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        // Ticks are dropped once PrecisionRejected is set, even if the route has not been removed
        // yet.
        if (!TryGetSubscription(
                tick.RequestId,
                FeedKind.Trade,
                out var state) || state.PrecisionRejected)
        {
            return ValueTask.CompletedTask;
        }
        // The first accepted tick confirms tick-by-tick precision, which ApplyBarAsync passes on
        // to the reconstructor's filler bars.
        state.PrecisionConfirmed = true;

        // ObservationId joins the ingress stream id and sequence, e.g. stream "s1" and sequence 42
        // give "s1:42". Tick type 1 is recorded as Last and every other type as AllLast.
        var observedTrade = new TradePrint
        {
            InstrumentKey = state.Instrument.StableKey,
            TimestampUtc = tick.TimestampUtc,
            Price = tick.Price,
            Size = tick.Size,
            Exchange = tick.Exchange,
            SpecialConditions = tick.SpecialConditions,
            ObservationId = $"{ingress.StreamId}:{ingress.Sequence}",
            Source = tick.TickType == 1
                ? MarketTradeSource.Last
                : MarketTradeSource.AllLast,
            SchemaVersion = 1,
            ReceivedAtUtc = ingress.ReceivedAtUtc,
            BrokerTickType = tick.TickType,
            PastLimit = tick.PastLimit,
            RequestedExchange = state.Instrument.Exchange,
            PrimaryExchange = state.Instrument.PrimaryExchange,
            Unreported = tick.Unreported
        };

        // Without reconstruction the print is published as is. With it, the print goes through
        // PublishObservedTradeAsync, which takes the subscription state as well.
        if (!state.Request.ReconstructTransactions)
        {
            return PublishMarketAsync(new BrokerMarketEvent(ingress)
            {
                Trade = observedTrade
            }, token);
        }

        return PublishObservedTradeAsync(state, observedTrade, ingress, token);
    }

    private ValueTask ApplyDepthAsync(
        OfficialIbDepthTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(
                tick.RequestId,
                FeedKind.Depth,
                out var state))
        {
            return ValueTask.CompletedTask;
        }

        MarketDepthSnapshot snapshot;
        // A malformed update does not fail the stream: the book is reset and the reset snapshot is
        // published in its place, carrying the offending update as its source.
        try
        {
            snapshot = state.Depth.Apply(
                state.Instrument.StableKey, tick, state.Instrument.Exchange, ingress);
        }
        catch (InvalidDataException invalid)
        {
            snapshot = state.Depth.Reset(
                state.Instrument.StableKey,
                tick.TimestampUtc,
                invalid.Message) with
            {
                RequestedExchange = state.Instrument.Exchange,
                SourceUpdate = new MarketDepthSourceUpdate
                {
                    RequestId = tick.RequestId,
                    Position = tick.Position,
                    Operation = tick.Operation,
                    Side = tick.Side,
                    Price = tick.Price,
                    Size = tick.Size,
                    MarketMaker = tick.MarketMaker,
                    IsSmartDepth = tick.IsSmartDepth,
                    ReceivedAtUtc = ingress.ReceivedAtUtc,
                    Ingress = ingress
                }
            };
            // TryWrite is used instead of an awaited write so this synchronous path never waits on
            // the diagnostics channel.
            _diagnostics.Writer.TryWrite(new IBrokerDiagnosticsEvent
            {
                InstrumentKey = state.Instrument.StableKey,
                RequestId = tick.RequestId,
                TimestampUtc = tick.TimestampUtc,
                Kind = BrokerDiagnosticKind.Decode,
                Severity = BrokerDiagnosticSeverity.Info,
                Source = "depth",
                Message = $"Depth book reset after invalid update: {invalid.Message}"
            });
        }
        // Depth counts as confirmed only when a non-reset snapshot has at least one level; resets
        // and empty books leave the flag as it was.
        if (!snapshot.IsReset && snapshot.Levels.Count > 0)
        {
            state.DepthConfirmed = true;
        }
        return PublishMarketAsync(new BrokerMarketEvent(ingress) { Depth = snapshot }, token);
    }

    private ValueTask ApplyDepthResetAsync(
        OfficialIbDepthResetTick tick,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        if (!TryGetSubscription(
                tick.RequestId,
                FeedKind.Depth,
                out var state))
        {
            return ValueTask.CompletedTask;
        }

        // A broker-announced reset clears the book the same way as an invalid update. It is tagged
        // with error code 317 and IsReset, so consumers can tell it from a decode reset.
        var snapshot = state.Depth.Reset(
            state.Instrument.StableKey,
            tick.TimestampUtc,
            "IB 317: market depth reset.") with
        {
            RequestedExchange = state.Instrument.Exchange,
            SourceUpdate = new MarketDepthSourceUpdate
            {
                RequestId = tick.RequestId,
                IsReset = true,
                ErrorCode = 317,
                ReceivedAtUtc = ingress.ReceivedAtUtc,
                Ingress = ingress
            }
        };

        return PublishMarketAsync(new BrokerMarketEvent(ingress) { Depth = snapshot }, token);
    }

    private async Task<BrokerSubscriptionResult> ActivateSubscriptionAsync(
        SubscriptionState state,
        CancellationToken cancellationToken)
    {
        // The loss version read here is checked after each awaited subscription step, so a
        // connection loss during activation is noticed between feeds.
        var lossVersion = Volatile.Read(ref _connectionLossVersion);
        EnsureConnectionUnchanged(lossVersion);
        var contract = OfficialIbContractMapper.ToContract(state.Instrument);
        var results = new List<BrokerFeedSubscriptionResult>(4);
        // The reconstructor's trade source is chosen before any feed starts: Last when Tape is
        // enabled, RtVolume otherwise.
        lock (state.Transactions)
        {
            state.Transactions.ChangeSource(
                state.Request.IsFeedEnabled(BrokerFeedKind.Tape)
                    ? MarketTradeSource.Last
                    : MarketTradeSource.RtVolume,
                _timeProvider.GetUtcNow());
        }

        // The quote feed is mandatory. If it is not usable, activation throws here and the bars,
        // tape and depth feeds are not attempted.
        var quote = await ActivateFeedAsync(
                state,
                BrokerFeedKind.Quote,
                isOptional: false,
                subscribeAsync: () => _transport.SubscribeMarketDataAsync(contract, cancellationToken),
                assignRequestId: requestId => state.MarketDataRequestId = requestId,
                cancellationToken)
            .ConfigureAwait(false);
        EnsureConnectionUnchanged(lossVersion);
        results.Add(quote);
        if (!quote.IsUsable)
        {
            throw new InvalidOperationException(quote.Message);
        }

        // The optional feeds follow in a fixed order: bars, tape, then depth. A failure in one
        // becomes a Failed result, and the remaining feeds are still attempted.
        results.Add(await ActivateOptionalFeedAsync(
                state,
                BrokerFeedKind.Bars,
                subscribeAsync: () => _transport.SubscribeRealtimeBarsAsync(contract, cancellationToken),
                assignRequestId: requestId => state.RealtimeBarsRequestId = requestId,
                cancellationToken)
            .ConfigureAwait(false));
        EnsureConnectionUnchanged(lossVersion);

        results.Add(await ActivateOptionalFeedAsync(
            state,
            BrokerFeedKind.Tape,
            subscribeAsync: () => _transport.SubscribeTickByTickTradesAsync(contract, cancellationToken),
            assignRequestId: requestId =>
            {
                // A fresh tick-by-tick id clears the rejected and confirmed flags, so an earlier
                // rejection does not block prints for the new request.
                state.TickByTickRequestId = requestId;
                state.PrecisionRejected = false;
                state.PrecisionConfirmed = false;
            },
            cancellationToken).ConfigureAwait(false));
        EnsureConnectionUnchanged(lossVersion);

        results.Add(await ActivateOptionalFeedAsync(
            state,
            BrokerFeedKind.Depth,
            subscribeAsync: () => _transport.SubscribeMarketDepthAsync(
                contract,
                cancellationToken),
            assignRequestId: requestId => AssignDepthRequest(state, requestId),
            cancellationToken).ConfigureAwait(false));
        EnsureConnectionUnchanged(lossVersion);

        // The result is kept on the state as well as returned, so the latest activation outcome
        // stays available after the call.
        state.LastActivation = new BrokerSubscriptionResult
        {
            InstrumentKey = state.Instrument.StableKey,
            Feeds = results.ToArray()
        };
        return state.LastActivation;
    }

    /// <summary>
    /// Decides whether an optional feed is skipped, and otherwise delegates to ActivateFeedAsync.
    /// Because &amp;&amp; binds tighter than ||, the feed is skipped when it is disabled (unless it
    /// is depth with TemporaryDepthRequested set), or when it is depth disabled by broker
    /// capability.
    /// </summary>
    private Task<BrokerFeedSubscriptionResult> ActivateOptionalFeedAsync(
        SubscriptionState state,
        BrokerFeedKind feed,
        Func<Task<int>> subscribeAsync,
        Action<int> assignRequestId,
        CancellationToken cancellationToken)
    {
        if (!state.Request.IsFeedEnabled(feed) &&
            (feed != BrokerFeedKind.Depth || !state.TemporaryDepthRequested) ||
            (feed == BrokerFeedKind.Depth &&
             state.Request.IsFeedDisabledByBrokerCapability(feed)))
        {
            // Example: bars disabled by preference yields "bars subscription skipped: disabled by
            // preference.", while depth disabled by capability yields the capability message with
            // IsBrokerCapabilitySkip true.
            var capabilitySkip =
                state.Request.IsFeedDisabledByBrokerCapability(feed);
            return Task.FromResult(new BrokerFeedSubscriptionResult
            {
                Feed = feed,
                State = BrokerFeedSubscriptionState.Skipped,
                IsOptional = true,
                IsBrokerCapabilitySkip = capabilitySkip,
                Message =
                    GetFeedSource(ToRouteFeedKind(feed)) +
                    (capabilitySkip
                        ? " subscription skipped: broker capability unavailable or permission-limited."
                        : " subscription skipped: disabled by preference.")
            });
        }
        return ActivateFeedAsync(
            state,
            feed,
            isOptional: true,
            subscribeAsync,
            assignRequestId,
            cancellationToken);
    }

    private async Task<BrokerFeedSubscriptionResult> ActivateFeedAsync(
        SubscriptionState state,
        BrokerFeedKind feed,
        bool isOptional,
        Func<Task<int>> subscribeAsync,
        Action<int> assignRequestId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before subscribing and is never turned into a Failed result. The
        // exception filter below lets OperationCanceledException propagate.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var requestId = await subscribeAsync().ConfigureAwait(false);
            // The id is stored on the state before the route is registered. When the first tick
            // for this id arrives, the routed subscription already has the matching id field set.
            assignRequestId(requestId);
            RegisterRoute(state.Instrument, ToRouteFeedKind(feed), requestId);
            return new BrokerFeedSubscriptionResult
            {
                Feed = feed,
                State = BrokerFeedSubscriptionState.Accepted,
                IsOptional = isOptional,
                RequestId = requestId,
                Message = GetFeedSource(ToRouteFeedKind(feed)) + " subscription accepted."
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only OfficialIbRequestException carries an error code; any other failure produces a
            // Failed result with a null code.
            var code = (exception as OfficialIbRequestException)?.ErrorCode;
            if (feed == BrokerFeedKind.Depth)
            {
                // A failed depth subscription is handled the same way as a depth rejection in
                // EmitDiagnosticAsync, including the floor of 3 in the quota observation for code
                // 309.
                state.DepthRejected = true;
                state.DepthQuotaRejected = code == 309;
                if (code == 309)
                {
                    lock (_subscriptionsGate)
                    {
                        EnsureCapacityEpoch();
                        _depthCapacity.ObserveQuotaRejection(Math.Max(3,
                            _subscriptions.Values.Count(static s => s.DepthRequestId is not null && !s.DepthRejected)));
                    }
                }
            }
            var message = GetFeedSource(ToRouteFeedKind(feed)) +
                " subscription failed: " + exception.Message;
            var result = new BrokerFeedSubscriptionResult
            {
                Feed = feed,
                State = BrokerFeedSubscriptionState.Failed,
                IsOptional = isOptional,
                ErrorCode = code,
                Message = message
            };
            // The failure is also emitted as a diagnostic, with severity taken from whether the
            // feed is optional.
            EmitActivationDiagnostic(state.Instrument.StableKey, feed, result);
            return result;
        }
    }

    private void PrepareSubscriptionsForReconnect()
    {
        // Clearing every route means ticks carrying request ids from the previous connection find
        // no route and are dropped by the Apply methods. Each state's request ids and market
        // accumulators are reset before the feeds are activated again.
        lock (_subscriptionsGate)
        {
            _routes.Clear();
            foreach (var state in _subscriptions.Values)
            {
                state.ResetRoutes();
                state.ResetMarketAccumulators();
            }
        }
    }

    /// <summary>
    /// Applies the update, then overlays the transport's write-access flags. Real-account writes
    /// show as enabled only while Connected.
    /// </summary>
    private void UpdateSnapshot(Func<BrokerSessionSnapshot, BrokerSessionSnapshot> update)
    {
        BrokerSessionSnapshot snapshot;
        lock (_snapshotGate)
        {
            snapshot = WithCapturePause(update(_snapshot));
            snapshot = snapshot with
            {
                RealAccountApiWritesEnabled =
                    snapshot.State == BrokerConnectionState.Connected &&
                    _transport.RealAccountApiWritesEnabled,
                DemoAccountApiWritesDisabled = _transport.DemoAccountApiWritesDisabled,
                ApiWriteAccessCheck = _transport.ApiWriteAccessCheck,
                ApiWriteAccessMessage = _transport.ApiWriteAccessMessage
            };
            // ManagedAccounts is cleared only on a transition into a state other than Connected;
            // repeated updates within the same state leave it alone.
            if (snapshot.State != _snapshot.State &&
                snapshot.State != BrokerConnectionState.Connected)
            {
                snapshot = snapshot with { ManagedAccounts = string.Empty };
            }
            // Record equality suppresses duplicate notifications: an update that changes nothing
            // writes nothing to _sessionUpdates.
            if (snapshot == _snapshot)
            {
                return;
            }

            _snapshot = snapshot;
        }

        // The snapshot is queued after _snapshotGate is released, with TryWrite so the call never
        // waits on the channel.
        _sessionUpdates.Writer.TryWrite(snapshot);
    }

    private TimeSpan ResolveReconnectDelay(int attempt)
    {
        // Attempts are 1-based and clamped into the table. With 3 backoff entries, attempt 1 uses
        // entry 0, attempt 0 also uses entry 0, and attempt 7 uses entry 2, the last one.
        var index = Math.Clamp(
            attempt - 1,
            0,
            _reconnectBackoff.Count - 1);
        return _reconnectBackoff[index];
    }

    /// <summary>
    /// Throws InvalidOperationException unless the current snapshot is Connected; the message names
    /// the operation and the current state.
    /// </summary>
    private void EnsureConnectedForOperation(string operation)
    {
        if (Snapshot.State == BrokerConnectionState.Connected)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Cannot {operation} while session is {Snapshot.State}.");
    }

    private bool TryGetSubscription(
        int requestId,
        out SubscriptionState? subscription)
        => TryGetSubscription(requestId, null, out subscription);

    /// <summary>
    /// The route lookup needs no gate, because _routes is read directly. The lookup in
    /// _subscriptions is done under _subscriptionsGate.
    /// </summary>
    private bool TryGetSubscription(
        int requestId,
        FeedKind? kind,
        out SubscriptionState? subscription)
    {
        subscription = null;
        if (!TryGetRoute(requestId, kind, out var route))
        {
            return false;
        }

        lock (_subscriptionsGate)
        {
            return _subscriptions.TryGetValue(route.InstrumentKey, out subscription);
        }
    }

    /// <summary>
    /// A null kind matches any route. When the id exists under another kind, the method returns
    /// false, but route still holds the found entry.
    /// </summary>
    private bool TryGetRoute(int requestId, FeedKind? kind, out RequestRoute route)
    {
        if (_routes.TryGetValue(requestId, out route))
        {
            return kind is null || route.Kind == kind.Value;
        }

        route = default;
        return false;
    }

    private void RegisterRoute(
        ResolvedInstrument instrument,
        FeedKind kind,
        int requestId)
    {
        lock (_subscriptionsGate)
        {
            // The indexer overwrites any existing route for the same request id, so the latest
            // registration wins.
            _routes[requestId] = new RequestRoute(
                instrument.StableKey,
                ResolveDiagnosticInstrumentLabel(instrument),
                kind);
        }
    }

    /// <summary>
    /// Prefixes the message with the label unless it is blank or already leads the message,
    /// compared case-insensitively. For example, label "ABC" turns "feed lost" into "ABC: feed
    /// lost" and leaves "abc: feed lost" unchanged.
    /// </summary>
    private static string PrefixDiagnosticMessage(string instrumentDisplaySymbol, string message)
    {
        if (string.IsNullOrWhiteSpace(instrumentDisplaySymbol) ||
            message.StartsWith(
                instrumentDisplaySymbol + ":",
                StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        return $"{instrumentDisplaySymbol}: {message}";
    }

    /// <summary>
    /// Labels prefer LocalSymbol, then DisplaySymbol, then Symbol, taking the first that is not
    /// blank.
    /// </summary>
    private static string ResolveDiagnosticInstrumentLabel(ResolvedInstrument instrument)
    {
        if (!string.IsNullOrWhiteSpace(instrument.LocalSymbol))
        {
            return instrument.LocalSymbol;
        }
        if (!string.IsNullOrWhiteSpace(instrument.DisplaySymbol))
        {
            return instrument.DisplaySymbol;
        }

        return instrument.Symbol;
    }

    /// <summary>
    /// Drops the route for each request id the state holds, then clears those ids on the state
    /// through ResetRoutes.
    /// </summary>
    private void RemoveRoutes(SubscriptionState state)
    {
        if (state.MarketDataRequestId is { } marketDataId)
        {
            _routes.TryRemove(marketDataId, out _);
        }
        if (state.RealtimeBarsRequestId is { } barsId)
        {
            _routes.TryRemove(barsId, out _);
        }
        if (state.TickByTickRequestId is { } tickByTickId)
        {
            _routes.TryRemove(tickByTickId, out _);
        }
        if (state.DepthRequestId is { } depthId)
        {
            _routes.TryRemove(depthId, out _);
        }

        state.ResetRoutes();
    }

    /// <summary>The inverse of <see cref="RemoveRoutes"/>: routes every request id the state holds.</summary>
    private void AssignRoutes(SubscriptionState state)
    {
        // Each call to RegisterRoute takes _subscriptionsGate on its own, so the four
        // registrations do not happen as a single atomic step.
        if (state.MarketDataRequestId is { } marketDataId) RegisterRoute(state.Instrument, FeedKind.Quote, marketDataId);
        if (state.RealtimeBarsRequestId is { } barsId) RegisterRoute(state.Instrument, FeedKind.RealtimeBar, barsId);
        if (state.TickByTickRequestId is { } tickByTickId) RegisterRoute(state.Instrument, FeedKind.Trade, tickByTickId);
        if (state.DepthRequestId is { } depthId) RegisterRoute(state.Instrument, FeedKind.Depth, depthId);
    }

    /// <summary>
    /// These labels are shared by the subscription result messages and by the Source field of
    /// diagnostics; any other kind falls back to "broker".
    /// </summary>
    private static string GetFeedSource(FeedKind kind)
    {
        return kind switch
        {
            FeedKind.Quote => "quote",
            FeedKind.RealtimeBar => "bars",
            FeedKind.Trade => "tape",
            FeedKind.Depth => "depth",
            _ => "broker"
        };
    }

    /// <summary>
    /// Maps only the four subscribable feeds; any other value throws, which also covers the
    /// skip-message path in ActivateOptionalFeedAsync.
    /// </summary>
    private static FeedKind ToRouteFeedKind(BrokerFeedKind feed)
    {
        return feed switch
        {
            BrokerFeedKind.Quote => FeedKind.Quote,
            BrokerFeedKind.Bars => FeedKind.RealtimeBar,
            BrokerFeedKind.Tape => FeedKind.Trade,
            BrokerFeedKind.Depth => FeedKind.Depth,
            _ => throw new ArgumentOutOfRangeException(nameof(feed), feed, "Unsupported broker feed.")
        };
    }

    private void EmitActivationDiagnostic(
        string instrumentKey,
        BrokerFeedKind feed,
        BrokerFeedSubscriptionResult result)
    {
        // A failed optional feed is reported as a Warning and a failed required feed (the quote
        // feed) as an Error. The message and error code come from the result.
        _diagnostics.Writer.TryWrite(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = result.IsOptional
                ? BrokerDiagnosticSeverity.Warning
                : BrokerDiagnosticSeverity.Error,
            Kind = BrokerDiagnosticKind.Subscription,
            Source = GetFeedSource(ToRouteFeedKind(feed)),
            Message = result.Message,
            InstrumentKey = instrumentKey,
            ErrorCode = result.ErrorCode
        });
    }
}
