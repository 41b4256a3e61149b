using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient : IBrokerSessionClient, IAsyncDisposable, IBrokerPortfolioClient, IBrokerTradingClient, IBrokerOrderClient, IOrderedBrokerMarketClient, IMarketCaptureHealthProvider
{
    // Official callbacks enter an IBKR-owned reader; websocket encoding, typed-reader cancellation
    // and slow market observers must never hold that reader.
    private static async Task PumpAsync<T>(IAsyncEnumerable<T> source, Action<T> apply, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // Cancellation is checked again after each item arrives, so an item received after
                // cancellation is dropped rather than applied to a retired epoch.
                cancellationToken.ThrowIfCancellationRequested();
                apply(item);
            }
        }
        catch (OperationCanceledException)
        {
            // Reconnect owns the old epoch. No caller is waiting on this detached pump.
        }
    }

    private static async Task PumpAsync<T>(IAsyncEnumerable<T> source, Func<T, ValueTask> applyAsync, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await applyAsync(item).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Reconnect owns the old epoch. No caller is waiting on this detached pump.
        }
    }

    private static void AssignDepthRequest(SubscriptionState state, int requestId)
    {
        // A new request id starts with no rejection, confirmation or quota verdict. Flags from the
        // retired request must not carry over to it.
        state.DepthRequestId = requestId;
        state.DepthRejected = false;
        state.DepthConfirmed = false;
        state.DepthQuotaRejected = false;
    }

    /// <summary>Retries optional depth without replacing the core bid/ask/last request.</summary>
    public async Task<BrokerFeedSubscriptionResult?> RetryMarketDepthAsync(string instrumentKey, CancellationToken cancellationToken = default)
    {
        SubscriptionState? state;
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_subscriptionsGate) _subscriptions.TryGetValue(instrumentKey, out state);
            // Null means nothing was attempted: the instrument has no core market-data request, or
            // the session is not connected.
            if (state?.MarketDataRequestId is null || Snapshot.State != BrokerConnectionState.Connected) return null;
            if (state.DepthRequestId is { } oldId)
            {
                // The route is removed before unsubscribing, so rows still arriving for the old id
                // are not delivered to this instrument.
                _routes.TryRemove(oldId, out _);
                await _transport.UnsubscribeMarketDepthAsync(oldId, cancellationToken).ConfigureAwait(false);
                state.DepthRequestId = null;
            }
            // Retire the old request before clock selection. Otherwise a late partial row from
            // that request could recreate the same-host evidence after this exact reset.
            await DrainMarketEventsAsync(cancellationToken).ConfigureAwait(false);
            state.Depth.Reset(state.Instrument.StableKey, _timeProvider.GetUtcNow());
            // Depth is cleared from both disabled lists so the stored request, and any later
            // reconnect, treats depth as wanted again.
            state.Request = state.Request with { DisabledOptionalFeeds = state.Request.DisabledOptionalFeeds.Where(f => f != BrokerFeedKind.Depth).ToArray(), BrokerCapabilityDisabledOptionalFeeds = state.Request.BrokerCapabilityDisabledOptionalFeeds.Where(f => f != BrokerFeedKind.Depth).ToArray() };
            var result = await ActivateFeedAsync(state, BrokerFeedKind.Depth, isOptional: true,
                () => _transport.SubscribeMarketDepthAsync(DorneRa.IB.Transport.Official.OfficialIbContractMapper.ToContract(state.Instrument), cancellationToken),
                id => AssignDepthRequest(state, id),
                cancellationToken).ConfigureAwait(false);
            state.ReplaceDepthResult(result);
            return result;
        }
        finally { _lifecycleGate.Release(); }
    }


    public IReadOnlyList<MarketCaptureQueueSnapshot> GetMarketCaptureHealth()
    {
        // A transport that does not report capture health contributes nothing rather than failing.
        var transportHealth = (_transport as IMarketCaptureHealthProvider)?.GetMarketCaptureHealth()
            ?? Array.Empty<MarketCaptureQueueSnapshot>();
        // The ordered queue exists as an observation point only in ordered mode.
        var observations = _orderedMarketDelivery
            ? new[] { _marketEvents.Snapshot() }
            : Array.Empty<MarketCaptureQueueSnapshot>();
        return [.. transportHealth, .. observations];
    }

    public void EnableOrderedMarketDelivery()
    {
        // Repeat calls are harmless. The mode may only be switched on before delivery starts or
        // any typed stream is chosen, because queued events cannot move between the two paths.
        if (_orderedMarketDelivery) return;
        if (_marketDeliveryStarted || _typedMarketReaderSelected)
        {
            throw new InvalidOperationException("Select ordered market delivery before starting the connection or reading typed streams.");
        }
        _orderedMarketDelivery = true;
    }

    public IAsyncEnumerable<BrokerMarketMessage> ReadMarketEventsAsync(CancellationToken cancellationToken = default)
    {
        // The ordered stream exists only after ordered delivery was selected; typed streams serve
        // the other mode.
        if (!_orderedMarketDelivery) throw new InvalidOperationException("Enable ordered market delivery before connecting.");
        return ReadMarketMessagesAsync(cancellationToken);
    }

    /// <summary>Barrier waits out faults; caller cancellation must complete or tear down before retiring remote rows.</summary>
    private async Task DrainMarketEventsAsync(CancellationToken cancellationToken, bool invalidateMarketFeeds = false)
    {
        // An absent recorder must not force a caller to wait for IBKR to deliver a row before
        // the checked subscription moves onto the new monotonic clock owner. The ordered writer
        // still synchronizes when the reader is active; IBKR timestamps remain source metadata.
        var marketPump = _marketPump;
        if (marketPump is null) return;
        bool hasSubscriptions;
        lock (_subscriptionsGate) hasSubscriptions = _subscriptions.Count != 0;
        bool hasReader;
        lock (_orderedReaderGate) hasReader = _orderedMarketDelivery && _orderedReaderActive != 0;
        // In ordered mode, flushing without a reader could only succeed by dropping recorded
        // observations. So it fails fast whenever subscriptions exist or records are queued. With
        // no subscriptions and an empty queue there is nothing to lose, and the flush proceeds.
        if (_orderedMarketDelivery && !hasReader && (hasSubscriptions || _marketEvents.Count != 0))
        {
            throw new InvalidOperationException("Cannot drain market observations without an active recording consumer.");
        }
        var flush = _transport.FlushMarketEventsAsync(cancellationToken, invalidateMarketFeeds);

        // The pump marks any source fault complete, but this level can still be reached after a
        // direct transport teardown. Any pump completion while awaiting the barrier is terminal.
        var first = await Task.WhenAny(flush, marketPump).ConfigureAwait(false);
        // The pump finished before the flush. Awaiting it rethrows any pump fault first; otherwise
        // the barrier can no longer be delivered, so the drain is reported as stopped. If both
        // finished together, the flush result wins.
        if (!ReferenceEquals(first, flush) && !flush.IsCompleted)
        {
            await marketPump.ConfigureAwait(false);
            throw new InvalidOperationException("Market delivery stopped before its recording barrier completed.");
        }
        await flush.ConfigureAwait(false);
    }

    private ValueTask ApplyBarrierAsync(OfficialIbMarketBarrier barrier, CancellationToken token)
    {
        lock (_orderedReaderGate)
        {
            if (_orderedMarketDelivery && _orderedReaderActive != 0)
            {
                // Completed barriers are pruned on each add, so the pending set holds only
                // barriers still waiting behind queued records.
                _pendingMarketBarriers.RemoveWhere(item => item.Task.IsCompleted);
                _pendingMarketBarriers.Add(barrier.Completion);
                // The barrier travels through the same queue as the observations. It completes
                // only after the reader has taken every record written before it.
                return _marketEvents.WriteAsync(new BrokerMarketBarrier(barrier.Completion, barrier.InvalidateMarketFeeds), token);
            }
        }
        // There is no active reader. Queued records mean the barrier cannot honestly report them
        // as recorded, so it fails. An empty queue, or unordered mode, lets it complete at once.
        if (_orderedMarketDelivery && _marketEvents.Count != 0)
        {
            barrier.Completion.TrySetException(new InvalidOperationException("Market observations have no active recording consumer."));
        }
        else
        {
            barrier.Completion.TrySetResult();
        }
        return ValueTask.CompletedTask;
    }

    private ValueTask ApplyMarketEventAsync(OfficialIbMarketEvent item, CancellationToken token) => item.Tick switch
    {
        // The reader stamps the same observation before normal and forced callbacks. A forced
        // complete second can flush this barrier before its tick, while later bars still wait for it.
        OfficialIbCadenceTick cadence => PublishRealtimeBarsAsync(cadence.TimestampUtc, item.Ingress, token),
        OfficialIbMarketBarrier barrier => ApplyBarrierAsync(barrier, token),
        OfficialIbCapturePauseTick pause => _orderedMarketDelivery
            ? _marketEvents.WriteAsync(new BrokerCapturePause(pause.Pause), token)
            : ValueTask.CompletedTask,
        OfficialIbPriceTick price => ApplyPriceTickAsync(price, item.Ingress, token),
        OfficialIbSizeTick size => ApplySizeTickAsync(size, item.Ingress, token),
        OfficialIbStringTick text => PublishTickStringAsync(text, item.Ingress, token),
        OfficialIbGenericTick generic => ApplyGenericTickAsync(generic, item.Ingress, token),
        OfficialIbRealtimeBarTick bar => ApplyBarAsync(bar, item.Ingress, token),
        OfficialIbTradeTick trade => ApplyTradeAsync(trade, item.Ingress, token),
        OfficialIbDepthTick depth => ApplyDepthAsync(depth, item.Ingress, token),
        OfficialIbDepthResetTick reset => ApplyDepthResetAsync(reset, item.Ingress, token),
        _ => throw new InvalidOperationException("Unsupported market callback.")
    };

    private ValueTask PublishMarketAsync(BrokerMarketEvent item, CancellationToken token)
    {
        if (_orderedMarketDelivery) return _marketEvents.WriteAsync(item, token);
        // In unordered mode the first non-null payload decides the stream, checked as quote, bar,
        // trade, depth. An event carrying none of them is rejected.
        switch (item)
        {
            case { Quote: { } quote }:
                return _quoteTicks.Writer.WriteAsync(quote, token);
            case { Bar: { } bar }:
                return _realtimeBars.Writer.WriteAsync(bar, token);
            case { Trade: { } trade }:
                return _tradePrints.Writer.WriteAsync(trade, token);
            case { Depth: { } depth }:
                return _marketDepth.Writer.WriteAsync(depth, token);
            default:
                throw new InvalidOperationException("Market event contains no payload.");
        }
    }

    private void EnsureCapacityEpoch()
    {
        // Capacity estimates belong to one connection epoch. A new epoch discards what was learned
        // and starts from the fixed initial values again.
        if (_capacityEpoch == _transport.ConnectionEpoch) return;
        _capacityEpoch = _transport.ConnectionEpoch;
        _quoteCapacity = new AdaptiveSubscriptionCapacity(100, 10);
        _precisionCapacity = new AdaptiveSubscriptionCapacity(5, 5);
        _depthCapacity = new AdaptiveSubscriptionCapacity(3, 1);
    }

    private BrokerSessionSnapshot WithSubscriptionUsage(BrokerSessionSnapshot snapshot)
    {
        lock (_subscriptionsGate)
        {
            EnsureCapacityEpoch();
            var connected = snapshot.State == BrokerConnectionState.Connected;
            if (connected)
            {
                // Only confirmed, unrejected requests feed the capacity estimate. A reserved id or
                // a pending activation must not teach the estimator that the broker accepted it.
                _quoteCapacity.ObserveConfirmed(_subscriptions.Values.Count(s => s.MarketDataRequestId is not null && !s.QuoteRejected && s.QuoteConfirmed));
                _precisionCapacity.ObserveConfirmed(_subscriptions.Values.Count(s => s.TickByTickRequestId is not null && !s.PrecisionRejected && s.PrecisionConfirmed));
            }
            if (connected) _depthCapacity.ObserveConfirmed(_subscriptions.Values.Count(s => s.DepthRequestId is not null && !s.DepthRejected && s.DepthConfirmed));
            // Usage counts are reported as zero while disconnected. RejectedPrecisionInstruments
            // is the one list here filled regardless of connection state.
            return snapshot with
            {
                DepthCapacityEstimate = _depthCapacity.Estimate,
                // A pending or rejected activation is not usage. The diagnostics must not
                // describe a depth request as active merely because its id is reserved.
                DepthSubscriptions = connected ? _subscriptions.Values.Count(s => s.DepthRequestId is not null && !s.DepthRejected) : 0,
                RejectedDepthQuotaInstruments = connected ? _subscriptions.Values.Where(s => s.DepthQuotaRejected).Select(s => s.Instrument.StableKey).ToArray() : [],
                MarketDataCapacityEstimate = _quoteCapacity.Estimate,
                PrecisionCapacityEstimate = _precisionCapacity.Estimate,
                // Denominator includes confirmed and accepted-but-unconfirmed requests. Only the
                // confirmed field authorizes consumers; accepted does not erode the probable estimate.
                PrecisionSubscriptionDetails = connected ? _subscriptions.Values.Where(s => s.TickByTickRequestId is not null && !s.PrecisionRejected)
                    .Select(s => new PrecisionSubscriptionSnapshot(s.Instrument.StableKey, s.PrecisionConfirmed)).ToArray() : [],
                RejectedPrecisionInstruments = _subscriptions.Values.Where(s => s.PrecisionRejected).Select(s => s.Instrument.StableKey).ToArray(),
                MarketDataSubscriptions = connected ? _subscriptions.Values.Count(s => s.MarketDataRequestId is not null && !s.QuoteRejected) : 0,
                PrecisionSubscriptions = connected ? _subscriptions.Values.Count(s => s.TickByTickRequestId is not null && !s.PrecisionRejected) : 0,
                PrecisionPendingSubscriptions = connected ? _subscriptions.Values.Count(s => s.TickByTickRequestId is not null && !s.PrecisionRejected && !s.PrecisionConfirmed) : 0
            };
        }
    }

    /// <summary>Change only the requested tick-by-tick subscription, chosen contract kind, source bucket, or accounted BAR.</summary>
    public async Task SetTransactionPrecisionAsync(string instrumentKey, bool enabled, CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        SubscriptionState? state;
        lock (_subscriptionsGate) _subscriptions.TryGetValue(instrumentKey, out state);
        if (state is null) return;
        var originalRequest = state.Request;
        var disabled = state.Request.DisabledOptionalFeeds.Where(f => f != BrokerFeedKind.Tape).ToList();
        if (!enabled) disabled.Add(BrokerFeedKind.Tape);
        // The preference is stored even when disconnected, so the next connect honours it.
        state.Request = state.Request with { DisabledOptionalFeeds = disabled };
        // A future connect must not resurrect a known no-data tick-by-tick row. A stored disabled
        // request is a source-capability result, not a confidence judgement.
        if (Snapshot.State != BrokerConnectionState.Connected) return;
        if (enabled)
        {
            // A prior 322 means IBKR declined this optional stream on the current session. Keep
            // BAR/ATR unavailable until a disable/enable or reconnect gives it a genuine new attempt.
            if (state.TickByTickRequestId is not null && !state.PrecisionRejected) return;
            // A newly confirmed BAR interval must not inherit residual source or evidence from a
            // previous lane. Only its own subscription result may make the source available.
            lock (state.Transactions) state.Transactions.ChangeSource(MarketTradeSource.Unavailable, _timeProvider.GetUtcNow());
            var result = await ActivateOptionalFeedAsync(state, BrokerFeedKind.Tape,
                () => _transport.SubscribeTickByTickTradesAsync(DorneRa.IB.Transport.Official.OfficialIbContractMapper.ToContract(state.Instrument), cancellationToken),
                id =>
                {
                    state.TickByTickRequestId = id;
                    state.PrecisionRejected = false;
                    // A future 322 may be the final row from the retired request; only
                    // the replacement result is allowed to clear it.
                    state.PrecisionConfirmed = false;
                }, cancellationToken);
            // A refused activation restores the previous request and marks the trade source
            // Disabled before surfacing the broker message.
            if (!result.IsUsable)
            {
                state.Request = originalRequest;
                lock (state.Transactions) state.Transactions.ChangeSource(MarketTradeSource.RtVolume, _timeProvider.GetUtcNow());
                throw new InvalidOperationException(result.Message);
            }
        }
        else if (state.TickByTickRequestId is { } id)
        {
            // Here the broker is unsubscribed before the route is removed. The reverse of the
            // depth path.
            await _transport.UnsubscribeTickByTickTradesAsync(id, cancellationToken);
            _routes.TryRemove(id, out _);
            state.TickByTickRequestId = null;
            lock (state.Transactions) state.Transactions.ChangeSource(MarketTradeSource.RtVolume, _timeProvider.GetUtcNow());
        }
        }
        finally { _lifecycleGate.Release(); }
    }

    public async Task ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default)
    {
        Interlocked.Increment(ref _manualConnectOperations);
        try
        {
            await ConnectCoreAsync(options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // An explicit "connect" must end in a managed retry loop. If that operation's own
            // attempt failed, the old feed can emit no further close callback for the reconnector.
            if (Interlocked.Decrement(ref _manualConnectOperations) == 0 &&
                Snapshot.State == BrokerConnectionState.Reconnecting)
                QueueReconnectLoop();
        }
    }

    private void EnsureConnectionUnchanged(long lossVersion)
    {
        var epoch = _transport.ConnectionEpoch;
        // Without a connection epoch, any change in the loss counter since the attempt began means
        // a loss. With an epoch, a loss recorded against that same epoch means this connection was
        // lost. Either case, or a closed transport, aborts activation.
        if ((string.IsNullOrEmpty(epoch) ? Volatile.Read(ref _connectionLossVersion) != lossVersion :
            Volatile.Read(ref _lastConnectionLossEpoch) == epoch) || !_transport.IsConnected)
        {
            throw new IOException("IB connection was lost before connection and subscription activation completed.");
        }
    }

    /// <summary>
    /// Account, order-id and server details describe one connection. All are cleared together so
    /// nothing carries into the next session.
    /// </summary>
    private static BrokerSessionSnapshot ClearConnectionMetadata(BrokerSessionSnapshot snapshot) => snapshot with
    {
        ManagedAccounts = string.Empty,
        // These paper-only API-order reports are valid only for their accounts and connection.
        RealAccountApiWritesEnabled = false,
        NextValidOrderId = null,
        ServerVersion = null,
        ServerTime = string.Empty,
        ServerTimeReceivedAtUtc = null
    };
}
