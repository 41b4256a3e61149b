/*
 * Turns broker string ticks into market messages. Every matched tick publishes a quote. For
 * subscriptions that reconstruct transactions, RT_VOLUME and RT_TRD_VOLUME ticks are parsed into
 * trade prints, fed to that subscription's transaction builder and sent on a ":trade" stream.
 * PublishRealtimeBarsAsync later closes the builder's bars and sends them on a ":candles" stream.
 * The quote and transaction objects are locked only while they are mutated, and publishing awaits
 * outside those locks. Connection retry, reconnect-loop shutdown and a single-reader ordered
 * message stream, whose exit fails pending barriers, share the same partial class.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient : IBrokerSessionClient, IAsyncDisposable,
    IBrokerPortfolioClient, IBrokerTradingClient, IBrokerOrderClient, IOrderedBrokerMarketClient,
    IMarketCaptureHealthProvider
{
    public async ValueTask PublishRealtimeBarsAsync(
        DateTimeOffset at,
        DorneRa.Domain.MarketIngressStamp ingress,
        CancellationToken token)
    {
        OfficialBrokerSessionClient.SubscriptionState[] subscriptions;
        // Copying the values under the gate lets the loop await without holding the lock; a
        // subscription added after the copy waits until the next call.
        lock (_subscriptionsGate)
            subscriptions = [.. _subscriptions.Values];

        foreach (var subscription in subscriptions)
        {
            if (!subscription.Request.ReconstructTransactions)
                continue;

            IReadOnlyList<DorneRa.Domain.RealtimeBarSnapshot> bars;
            // Bars close through one second before at, so a call at 10:00:05 closes through
            // 10:00:04.
            lock (subscription.Transactions)
                bars = subscription.Transactions.CloseThrough(at.AddSeconds(-1));

            foreach (var bar in bars)
                await PublishDerivedBarAsync(bar, ingress, token);
        }
    }

    /// <summary>A bar built from trades goes out on the derived candle stream, in its own sequence.</summary>
    private ValueTask PublishDerivedBarAsync(DorneRa.Domain.RealtimeBarSnapshot bar, DorneRa.Domain.MarketIngressStamp ingress, CancellationToken token)
        => PublishMarketAsync(new(ingress with
        {
            StreamId = ingress.StreamId + ":candles",
            Sequence = Interlocked.Increment(ref _derivedBarSequence)
        })
        {
            // Only the stream id and sequence change. The sequence counter is shared by every
            // subscription, so each derived bar gets its own increasing number, independent of the
            // ingress sequence.
            Bar = bar
        }, token);

    public async ValueTask PublishTickStringAsync(
        DorneRa.IB.Transport.Official.OfficialIbStringTick tick,
        DorneRa.Domain.MarketIngressStamp ingress,
        CancellationToken token)
    {
        // A tick whose request id matches no subscription is dropped without any message.
        if (TryGetSubscription(tick.RequestId, out var sub))
        {
            QuoteTick q;
            lock (sub.Quote)
                q = sub.Quote.Apply(sub.Instrument.StableKey, tick);
            // The quote goes out before any trade parsing, whatever the tick field.
            await PublishMarketAsync(new(ingress) { Quote = q }, token);

            // Past this point only RT_VOLUME and RT_TRD_VOLUME ticks on reconstructing
            // subscriptions continue.
            if (!sub.Request.ReconstructTransactions ||
                (tick.Field != IBApi.TickType.RT_VOLUME && tick.Field != IBApi.TickType.RT_TRD_VOLUME))
                return;

            TradePrint? trade;
            lock (sub.Transactions)
                trade = sub.Transactions.ParseRtVolume(
                    tick.Value,
                    tick.TimestampUtc,
                    tick.Field == IBApi.TickType.RT_TRD_VOLUME
                        ? MarketTradeSource.RtTradeVolume
                        : MarketTradeSource.RtVolume);

            // A null parse result publishes nothing further.
            if (trade is not null)
            {
                // A trade counts as supplemental only for RT_TRD_VOLUME, when a tick-by-tick
                // request exists and its precision was not rejected.
                trade = trade with
                {
                    RequestedExchange = sub.Instrument.Exchange,
                    PrimaryExchange = sub.Instrument.PrimaryExchange,
                    IsSupplementalObservation = tick.Field == IBApi.TickType.RT_TRD_VOLUME &&
                        sub.TickByTickRequestId.HasValue && !sub.PrecisionRejected
                };
                await PublishObservedTradeAsync(sub, trade, ingress, token);
            }
        }
    }

    private async ValueTask PublishObservedTradeAsync(
        SubscriptionState subscription,
        TradePrint trade,
        MarketIngressStamp ingress,
        CancellationToken token)
    {
        // The builder receives the trade before ObservationId and ReceivedAtUtc are set, so only
        // the published copy carries them.
        lock (subscription.Transactions)
            subscription.Transactions.Apply(trade);

        // The id joins stream and sequence, e.g. stream "s1" with sequence 42 gives "s1:42".
        trade = trade with { ObservationId = $"{ingress.StreamId}:{ingress.Sequence}", ReceivedAtUtc = ingress.ReceivedAtUtc };
        await PublishMarketAsync(new(ingress with { StreamId = ingress.StreamId + ":trade" }) { Trade = trade }, token);
    }

    private async Task<BrokerSessionOptions> ConnectWithClientIdRetryAsync(
        BrokerSessionOptions options,
        CancellationToken cancellationToken)
    {
        // Retry continues only while attempt is below the maximum, so the final failure escapes
        // the filter and propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The session the transport announced reaches the snapshot before this returns.
                ApplySessionEvent(await _transport.ConnectAsync(options, cancellationToken).ConfigureAwait(false));
                return options;
            }
            catch (BrokerClientIdInUseException) when (options.AutomaticClientId && attempt < BrokerClientIds.MaximumAutomaticAttempts)
            {
                // A replacement session may connect before the broker removes
                // the old socket. Never authenticate as a second request
                // router with the same client identity.
                var taken = options.ClientId;
                options = options with
                {
                    ClientId = BrokerClientIds.Next(taken)
                };
                // Later reconnects built from _lastOptions reuse the new client id, not the taken
                // one.
                if (_lastOptions is not null)
                    _lastOptions = _lastOptions with
                    {
                        ClientId = options.ClientId
                    };

                UpdateSnapshot(s => s with
                {
                    ClientId = options.ClientId,
                    StatusMessage = $"Broker client identity {taken} was already in use; retrying with {options.ClientId}."
                });
            }
        }
    }

    private async Task StopReconnectLoopAsync()
    {
        Task? reconnectLoop;
        lock (_reconnectGate)
        {
            // Clearing the request and cancelling under the gate keeps the loop from being
            // re-requested between the read and the cancel.
            _reconnectRequested = false;
            reconnectLoop = _reconnectLoop;
            _reconnectCancellation?.Cancel();
        }
        // Only cancellation is swallowed; any other fault from the loop propagates to the caller.
        if (reconnectLoop is not null)
            try { await reconnectLoop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
    }

    private async IAsyncEnumerable<BrokerMarketMessage> ReadMarketMessagesAsync([EnumeratorCancellation] CancellationToken token)
    {
        lock (_orderedReaderGate)
        {
            // A second concurrent reader throws before it reads anything.
            if (_orderedReaderActive != 0)
                throw new InvalidOperationException("Ordered market delivery permits only one reader.");
            Volatile.Write(ref _orderedReaderActive, 1);
        }

        try
        {
            await foreach (var message in _marketEvents.ReadAllAsync(token).ConfigureAwait(false))
                yield return message;
        }
        finally
        {
            // This block runs when the channel completes, the token cancels, or the consumer
            // disposes the enumerator early.
            lock (_orderedReaderGate)
            {
                Volatile.Write(ref _orderedReaderActive, 0);

                // Waiters on unacknowledged barriers are failed rather than left hanging once no
                // reader remains.
                foreach (var barrier in _pendingMarketBarriers)
                {
                    barrier.TrySetException(
                        new InvalidOperationException(
                            "Market recording consumer stopped before acknowledging its barrier."));
                }

                _pendingMarketBarriers.Clear();
            }
        }
    }
}
