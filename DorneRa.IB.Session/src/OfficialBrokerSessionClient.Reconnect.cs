/*
 * Runs automatic reconnection for the broker session client. QueueReconnectLoop starts one
 * background loop under _reconnectGate unless a manual disconnect or manual connect is under way,
 * no options were saved, or the session has faulted. The loop connects with the last options,
 * applies the new session, clears every subscription and re-activates each one in display-symbol
 * order, and backs off between failed attempts. A request that arrives while a loop is running
 * only sets _reconnectRequested; the loop's finally block then decides whether to start a fresh
 * loop. CancelReconnectLoopAsync cancels the running loop and awaits it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient :
    IBrokerSessionClient,
    IAsyncDisposable,
    IBrokerPortfolioClient,
    IBrokerTradingClient,
    IBrokerOrderClient,
    IOrderedBrokerMarketClient,
    IMarketCaptureHealthProvider
{
    /// <summary>
    /// Default waits between failed reconnect attempts.
    /// </summary>
    private static readonly TimeSpan[] DefaultReconnectBackoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10)
    ];

    /// <summary>
    /// Exchange and currency hints per future root, keyed case-insensitively; only FCE also
    /// overrides symbol, trading class and multiplier.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FutureLookupHint[]> FutureLookupHints =
        new Dictionary<string, FutureLookupHint[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["YM"] =
            [
                new FutureLookupHint("ECBOT", "USD"),
                new FutureLookupHint("CBOT", "USD")
            ],
            ["FCE"] = [new FutureLookupHint("MONEP", "EUR", "CAC40", "FCE", "10")],
            ["CL"] = [new FutureLookupHint("NYMEX", "USD")],
            ["GC"] = [new FutureLookupHint("COMEX", "USD")],
            ["MGC"] = [new FutureLookupHint("COMEX", "USD")]
        };

    private void QueueReconnectLoop()
    {
        // Checking, flagging and starting under one lock means two callers cannot both start a
        // loop.
        lock (_reconnectGate)
        {
            if (_manualDisconnectRequested ||
                Volatile.Read(ref _manualConnectOperations) != 0 ||
                _lastOptions is null ||
                Snapshot.State == BrokerConnectionState.Faulted)
            {
                return;
            }

            // Set even when a loop is already running, so that loop's finally block can see a
            // request that came in after it cleared the flag.
            _reconnectRequested = true;
            if (_reconnectCancellation is not null)
            {
                return;
            }

            StartReconnectLoop();
        }
    }

    private void StartReconnectLoop()
    {
        // Each loop gets its own source, and the loop's finally block disposes it.
        var cancellation = new CancellationTokenSource();
        _reconnectCancellation = cancellation;
        // Passing CancellationToken.None means the delegate always runs, so its finally block
        // always clears the loop fields.
        _reconnectLoop = Task.Run(
            async () =>
            {
                try
                {
                    await RunReconnectLoopAsync(cancellation.Token).ConfigureAwait(false);
                }
                finally
                {
                    lock (_reconnectGate)
                    {
                        // A restart needs a request raised after the loop last cleared the flag,
                        // no cancellation, no manual disconnect or connect, and a state still at
                        // Reconnecting; a Faulted state ends the chain.
                        var restart = _reconnectRequested &&
                            !cancellation.IsCancellationRequested &&
                            !_manualDisconnectRequested &&
                            Volatile.Read(ref _manualConnectOperations) == 0 &&
                            Snapshot.State == BrokerConnectionState.Reconnecting;
                        // The fields are cleared before a restart, so StartReconnectLoop can
                        // install the new source and task.
                        _reconnectLoop = null;
                        _reconnectCancellation = null;
                        cancellation.Dispose();
                        if (restart)
                        {
                            StartReconnectLoop();
                        }
                    }
                }
            },
            CancellationToken.None);
    }

    private async Task RunReconnectLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_reconnectGate)
            {
                if (_manualDisconnectRequested || _lastOptions is null)
                {
                    return;
                }

                // The flag is cleared before any attempt, so only requests made from here on count
                // for a restart.
                _reconnectRequested = false;
            }

            var attempt = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A manual connect in progress takes over, and the loop stops without touching the
                // snapshot.
                if (_manualDisconnectRequested || Volatile.Read(ref _manualConnectOperations) != 0)
                {
                    return;
                }

                attempt++;
                var options = _lastOptions;
                // On attempt 2 to host h and port p, the status reads "Reconnecting to h:p
                // (attempt 2).".
                UpdateSnapshot(current => current with
                {
                    Host = options.Host,
                    Port = options.Port,
                    ClientId = options.ClientId,
                    State = BrokerConnectionState.Reconnecting,
                    ReconnectAttempt = attempt,
                    StatusMessage = $"Reconnecting to {options.Host}:{options.Port} (attempt {attempt})."
                });

                try
                {
                    await ResetTransportBeforeReconnectAsync(cancellationToken).ConfigureAwait(false);
                    // This is read before ConnectAsync, so EnsureConnectionUnchanged sees any
                    // change to _connectionLossVersion made during connect or rehydration.
                    var lossVersion = Volatile.Read(ref _connectionLossVersion);
                    var session = await _transport.ConnectAsync(options, cancellationToken)
                        .ConfigureAwait(false);
                    // The order id and accounts are set from the new session before subscriptions
                    // are restored, since ids from the earlier connection do not carry over.
                    ApplySessionEvent(session);
                    // Request ids and books of the old connection are void; every subscription
                    // starts again from empty accumulators.
                    PrepareSubscriptionsForReconnect();
                    await RehydrateSubscriptionsAsync(lossVersion, cancellationToken)
                        .ConfigureAwait(false);
                    // The attempt counter goes back to 0 only after every subscription has been
                    // re-activated.
                    UpdateSnapshot(current => current with { ReconnectAttempt = 0, StatusMessage = "Reconnected." });
                    // A reconnected session ends the loop; a request raised meanwhile restarts it
                    // from StartReconnectLoop's finally block.
                    return;
                }
                catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation from this loop's own token is rethrown with its original stack
                    // and ends the loop. The filter sends any other OperationCanceledException to
                    // the general catch, where it counts as a failed attempt.
                    ExceptionDispatchInfo.Capture(exception).Throw();
                    return;
                }
                catch (Exception exception)
                {
                    // CancellationToken.None makes sure the half-open transport is torn down even
                    // while cancelling.
                    await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                    // Failures to drain market recording are fatal. The Faulted state also stops
                    // QueueReconnectLoop and the finally-block restart.
                    if (exception is MarketCapturePollutionException or OfflineMarketQueueFullException)
                    {
                        UpdateSnapshot(current => current with
                        {
                            State = BrokerConnectionState.Faulted,
                            StatusMessage = "Automatic reconnect stopped: market recording could not be drained: " +
                                exception.Message
                        });
                        throw;
                    }

                    UpdateSnapshot(current => current with
                    {
                        State = BrokerConnectionState.Reconnecting,
                        ReconnectAttempt = attempt,
                        StatusMessage = $"Reconnect attempt {attempt} failed: {exception.Message}"
                    });
                    // With the default backoff, attempt 1 waits 1s, attempt 2 waits 3s, attempt 3
                    // waits 5s, and every attempt from 4 on waits 10s.
                    var delay = ResolveReconnectDelay(attempt);
                    // The wait can be cancelled; the OperationCanceledException it throws ends the
                    // loop.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// _suppressConnectionClosed stays true only while this disconnect runs. The finally block
    /// resets it even when DisconnectAsync throws.
    /// </summary>
    private async Task ResetTransportBeforeReconnectAsync(CancellationToken cancellationToken)
    {
        _suppressConnectionClosed = true;
        try
        {
            await _transport.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _suppressConnectionClosed = false;
        }
    }

    private async Task RehydrateSubscriptionsAsync(long lossVersion, CancellationToken cancellationToken)
    {
        List<SubscriptionState> subscriptions;
        // The subscriptions are copied under the lock, so the awaits below work on a fixed list
        // while _subscriptions may change.
        lock (_subscriptionsGate)
        {
            subscriptions = _subscriptions.Values
                .OrderBy(subscription => subscription.Instrument.DisplaySymbol,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        foreach (var subscription in subscriptions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If the token itself is not cancelled, the general catch in RunReconnectLoopAsync
            // takes this exception. The next iteration then returns on its manual-disconnect
            // check.
            if (_manualDisconnectRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // The check runs before and after each activation, so a loss during any awaited step
            // stops the rehydration.
            EnsureConnectionUnchanged(lossVersion);
            await ActivateSubscriptionAsync(subscription, cancellationToken).ConfigureAwait(false);
            EnsureConnectionUnchanged(lossVersion);
        }
    }

    /// <summary>
    /// Stops any running loop and waits for it to finish, so the caller can rely on no attempt
    /// still running afterwards.
    /// </summary>
    private async Task CancelReconnectLoopAsync()
    {
        CancellationTokenSource cancellation;
        Task loop;
        lock (_reconnectGate)
        {
            cancellation = _reconnectCancellation;
            loop = _reconnectLoop;
            // Clearing the flag here keeps the finally block from starting another loop.
            _reconnectRequested = false;
            if (cancellation is null)
            {
                return;
            }
        }

        try
        {
            // The loop's finally block may already have disposed this source after it was read
            // under the lock, which is why ObjectDisposedException is ignored.
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (loop is not null)
        {
            try
            {
                // An OperationCanceledException from the loop is the expected outcome of the
                // cancel above and is swallowed.
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

	    /// <summary>
	    /// Carries the instrument key, display symbol and feed kind for a broker request.
	    /// </summary>
	    private readonly record struct RequestRoute(
	        string InstrumentKey,
	        string InstrumentDisplaySymbol,
	        FeedKind Kind);

    /// <summary>
    /// The optional values stay null unless a contract needs a symbol, trading class or multiplier
    /// different from the root.
    /// </summary>
    private sealed record FutureLookupHint(
        string Exchange,
        string Currency,
        string? SymbolOverride = null,
        string? TradingClass = null,
        string? Multiplier = null);

    /// <summary>
    /// Mutable per-instrument state: the current request, the feed accumulators, confirm and reject
    /// flags, the broker request ids and the last activation result.
    /// </summary>
    private sealed class SubscriptionState(
        ResolvedInstrument instrument,
        BrokerSubscriptionRequest request)
    {
        public ResolvedInstrument Instrument { get; } = instrument;
        public BrokerSubscriptionRequest Request { get; set; } = request;
        /// <summary>
        /// The transaction bar builder starts at the time it is created; ResetMarketAccumulators
        /// replaces it with one started at reset time.
        /// </summary>
        public TransactionBarBuilder Transactions { get; private set; } = new(instrument.StableKey, DateTimeOffset.UtcNow);
        public bool PrecisionRejected { get; set; }
        public bool PrecisionConfirmed { get; set; }
        public bool QuoteRejected { get; set; }
        public bool QuoteConfirmed { get; set; }
        public bool DepthRejected { get; set; }
        public bool DepthConfirmed { get; set; }
        public bool DepthQuotaRejected { get; set; }
	        /// <summary>
	        /// Starts from the request but is kept separately, so it can change without replacing
	        /// Request.
	        /// </summary>
	        public bool TemporaryDepthRequested { get; set; } = request.TemporaryDepthRequested;
        public int? MarketDataRequestId { get; set; }
        public int? RealtimeBarsRequestId { get; set; }
        public int? TickByTickRequestId { get; set; }
        public int? DepthRequestId { get; set; }
	        /// <summary>
	        /// Starts with only the instrument key set and no feeds.
	        /// </summary>
	        public BrokerSubscriptionResult LastActivation { get; set; } = new()
	        {
	            InstrumentKey = instrument.StableKey
	        };

        /// <summary>
        /// Drops every Depth entry and appends the new one at the end, leaving exactly one Depth
        /// feed; the other feeds keep their relative order.
        /// </summary>
        public void ReplaceDepthResult(BrokerFeedSubscriptionResult result)
        {
            LastActivation = LastActivation with
            {
                Feeds = LastActivation.Feeds
                    .Where(feed => feed.Feed != BrokerFeedKind.Depth)
                    .Append(result)
                    .ToArray()
            };
        }
        public OfficialQuoteAccumulator Quote { get; private set; } = new();
        public OfficialMarketDepthBook Depth { get; private set; } = new();

        /// <summary>
        /// Clears the market data and the confirm and reject flags. Request,
        /// TemporaryDepthRequested and LastActivation are kept, and the request ids are cleared
        /// separately by ResetRoutes.
        /// </summary>
        public void ResetMarketAccumulators()
        {
            Quote = new OfficialQuoteAccumulator();
            Depth = new OfficialMarketDepthBook();
            Transactions = new TransactionBarBuilder(Instrument.StableKey, DateTimeOffset.UtcNow);
            PrecisionRejected = false;
            PrecisionConfirmed = false;
            QuoteRejected = false;
            QuoteConfirmed = false;
            DepthRejected = false;
            DepthConfirmed = false;
            DepthQuotaRejected = false;
        }

        /// <summary>
        /// Forgets the broker request ids, which belong to the connection that issued them.
        /// </summary>
        public void ResetRoutes()
        {
            MarketDataRequestId = null;
            RealtimeBarsRequestId = null;
            TickByTickRequestId = null;
            DepthRequestId = null;
        }

	        /// <summary>
	        /// When alreadyActive is true, each usable feed is reported as AlreadyActive, so a
	        /// usable Depth feed reads "Depth subscription already active."; feeds that are not
	        /// usable pass through unchanged.
	        /// </summary>
	        public BrokerSubscriptionResult ToResult(bool alreadyActive)
	        {
	            return LastActivation with
	            {
	                Feeds = LastActivation.Feeds
	                    .Select(feed => alreadyActive && feed.IsUsable
	                        ? feed with
	                        {
	                            State = BrokerFeedSubscriptionState.AlreadyActive,
	                            Message = $"{feed.Feed} subscription already active."
	                        }
	                        : feed)
	                    .ToArray()
	            };
        }
    }
}
