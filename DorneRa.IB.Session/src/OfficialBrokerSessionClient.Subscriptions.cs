/*
 * Keeps per-instrument live market-data subscriptions on the official IB transport, fetches
 * historical bars and ticks, and drives connection setup and session events. Subscription states
 * live in _subscriptions, keyed by instrument stable key and guarded by _subscriptionsGate.
 * Subscribe, unsubscribe and the temporary-depth toggle also run one at a time under
 * _lifecycleGate. Connecting clears the session metadata and connects. It then starts three pumps
 * over the transport's session, diagnostic and market streams, may restore subscriptions, and
 * finally publishes Connected. Incoming session events either pause capture, record a connection
 * loss and queue a reconnect, or merge metadata into the snapshot, with events from an older
 * connection epoch dropped.
 */
using System.Collections.Concurrent;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient : IBrokerSessionClient, IAsyncDisposable, IBrokerPortfolioClient, IBrokerTradingClient, IBrokerOrderClient, IOrderedBrokerMarketClient, IMarketCaptureHealthProvider
{
    /// <summary>
    /// Null is passed to the market-session resolver as an empty string. The workspace resolver is
    /// used only when that returns null, and it receives the original, possibly null, id.
    /// </summary>
    private static TimeZoneInfo ResolveHistoricalTimeZone(string timeZoneId)
        => MarketSessionResolver.ResolveTimeZone(timeZoneId ?? string.Empty)
            ?? WorkspaceTimeZone.Resolve(timeZoneId);

    public async Task<BrokerSubscriptionResult> SubscribeAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken = default,
        BrokerSubscriptionRequest? request = null)
    {
        // The wait sits outside the try, so a cancelled wait never releases a gate it never took.
        // The same pattern guards UnsubscribeAsync and SetTemporaryDepthAsync.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SubscribeCoreAsync(instrument, cancellationToken, request).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// The new state takes over the key at once, and the old state's routes are removed, but its
    /// broker request ids are kept. If activation succeeds, those ids are cancelled afterwards. Any
    /// exception puts the old state back with its ids and routes and cancels whatever the new state
    /// had already subscribed.
    /// </summary>
    private async Task<BrokerSubscriptionResult> SubscribeCoreAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken,
        BrokerSubscriptionRequest? request)
    {
        // A null request becomes a default BrokerSubscriptionRequest, so state.Request is never
        // null below.
        var state = new SubscriptionState(instrument, request ?? new BrokerSubscriptionRequest());
        SubscriptionState? replaced = null;
        (int? MarketData, int? Bars, int? TickByTick, int? Depth) replacedIds = default;
        lock (_subscriptionsGate)
        {
            _subscriptions.TryGetValue(state.Instrument.StableKey, out replaced);
            if (replaced is not null)
            {
                // The ids are copied before RemoveRoutes runs. The tuple is the only record used
                // later, either to cancel the old feeds or to write them back on rollback.
                replacedIds = (replaced.MarketDataRequestId, replaced.RealtimeBarsRequestId, replaced.TickByTickRequestId, replaced.DepthRequestId);
                RemoveRoutes(replaced);
            }
            _subscriptions[state.Instrument.StableKey] = state;
        }

        try
        {
            var result = await ActivateSubscriptionAsync(state, cancellationToken).ConfigureAwait(false);
            // Single requires exactly one Depth entry in the activation result. Zero or several
            // entries throw, and that throw lands in the catch, which rolls the subscription back.
            var depth = result.Feeds.Single(feed => feed.Feed == BrokerFeedKind.Depth);
            // The replaced state's broker feeds are released once the new ones stand.
            await UnsubscribeRequestIdsAsync(replacedIds, cancellationToken).ConfigureAwait(false);
            // The connection is marked Degraded only when this request enables depth and the depth
            // feed ended in any state other than Accepted. When depth is disabled, the snapshot is
            // left as it was.
            if (state.Request.IsFeedEnabled(BrokerFeedKind.Depth) && depth.State != BrokerFeedSubscriptionState.Accepted)
            {
                const string message = "L2 depth is temporarily waiting for TWS.";
                UpdateSnapshot(current => current with
                {
                    State = BrokerConnectionState.Degraded,
                    StatusMessage = message
                });
                // The diagnostic carries the depth request id and the instrument key. Its payload
                // is the feed's own message, or a fixed text when that message is empty.
                await EmitDiagnosticAsync(new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = _timeProvider.GetUtcNow(),
                    Severity = BrokerDiagnosticSeverity.Warning,
                    Kind = BrokerDiagnosticKind.Subscription,
                    Source = "Subscriptions",
                    Message = "Depth subscription unavailable.",
                    RequestId = depth.RequestId,
                    InstrumentKey = state.Instrument.StableKey,
                    Payload = depth.Message.Length > 0 ? depth.Message : "IB did not accept a Level 2 market depth request."
                }).ConfigureAwait(false);
            }

            return result;
        }
        catch
        {
            // For a fresh subscription the rollback removes the key. For a replacement it
            // reinstates the old state, writes back the ids it held when replaced, and re-adds its
            // routes.
            lock (_subscriptionsGate)
            {
                if (replaced is null)
                {
                    _subscriptions.Remove(state.Instrument.StableKey);
                }
                else
                {
                    _subscriptions[state.Instrument.StableKey] = replaced;
                    (replaced.MarketDataRequestId, replaced.RealtimeBarsRequestId, replaced.TickByTickRequestId, replaced.DepthRequestId) = replacedIds;
                    AssignRoutes(replaced);
                }
            }
            // The new state's ids are read after activation failed, so only the feeds it managed
            // to assign get cancelled. CancellationToken.None lets this cleanup run even when the
            // caller's token caused the failure.
            var cleanupRequestIds = new
            {
                state.MarketDataRequestId,
                state.RealtimeBarsRequestId,
                state.TickByTickRequestId,
                state.DepthRequestId
            };
            if (cleanupRequestIds.MarketDataRequestId is { } marketDataRequestId)
            {
                await _transport.UnsubscribeMarketDataAsync(
                    marketDataRequestId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            if (cleanupRequestIds.RealtimeBarsRequestId is { } realtimeBarsRequestId)
            {
                await _transport.UnsubscribeRealtimeBarsAsync(
                    realtimeBarsRequestId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            if (cleanupRequestIds.TickByTickRequestId is { } tickByTickRequestId)
            {
                await _transport.UnsubscribeTickByTickTradesAsync(
                    tickByTickRequestId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            if (cleanupRequestIds.DepthRequestId is { } depthRequestId)
            {
                await _transport.UnsubscribeMarketDepthAsync(
                    depthRequestId,
                    CancellationToken.None).ConfigureAwait(false);
            }

            // A bare throw rethrows the original exception with its stack trace once every
            // assigned feed has been sent an unsubscribe.
            throw;
        }
    }

    public async Task UnsubscribeAsync(string instrumentKey, CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await UnsubscribeCoreAsync(instrumentKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// An unknown key is a no-op. The ids are captured and the routes dropped under the lock, and
    /// the awaits happen outside it, since C# forbids await inside lock. The feeds are cancelled in
    /// the order market data, bars, tick-by-tick, depth. A failing call stops the later ones, even
    /// though the state is already gone from the map.
    /// </summary>
    private async Task UnsubscribeCoreAsync(string instrumentKey, CancellationToken cancellationToken)
    {
        (int? MarketDataRequestId, int? RealtimeBarsRequestId, int? TickByTickRequestId, int? DepthRequestId) requestIds;
        lock (_subscriptionsGate)
        {
            if (!_subscriptions.Remove(instrumentKey, out var state))
            {
                return;
            }

            requestIds = (state.MarketDataRequestId, state.RealtimeBarsRequestId, state.TickByTickRequestId, state.DepthRequestId);
            RemoveRoutes(state);
        }

        if (requestIds.MarketDataRequestId is { } marketDataRequestId)
        {
            await _transport.UnsubscribeMarketDataAsync(marketDataRequestId, cancellationToken).ConfigureAwait(false);
        }
        if (requestIds.RealtimeBarsRequestId is { } realtimeBarsRequestId)
        {
            await _transport.UnsubscribeRealtimeBarsAsync(realtimeBarsRequestId, cancellationToken).ConfigureAwait(false);
        }
        if (requestIds.TickByTickRequestId is { } tickByTickRequestId)
        {
            await _transport.UnsubscribeTickByTickTradesAsync(tickByTickRequestId, cancellationToken).ConfigureAwait(false);
        }
        if (requestIds.DepthRequestId is { } depthRequestId)
        {
            await _transport.UnsubscribeMarketDepthAsync(depthRequestId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Used for the feeds of a replaced subscription. Each null id is skipped, and the order
    /// matches UnsubscribeCoreAsync.
    /// </summary>
    private async Task UnsubscribeRequestIdsAsync(
        (int? MarketData, int? Bars, int? TickByTick, int? Depth) requestIds,
        CancellationToken cancellationToken)
    {
        if (requestIds.MarketData is { } marketDataRequestId)
            await _transport.UnsubscribeMarketDataAsync(marketDataRequestId, cancellationToken).ConfigureAwait(false);
        if (requestIds.Bars is { } barsRequestId)
            await _transport.UnsubscribeRealtimeBarsAsync(barsRequestId, cancellationToken).ConfigureAwait(false);
        if (requestIds.TickByTick is { } tickByTickRequestId)
            await _transport.UnsubscribeTickByTickTradesAsync(tickByTickRequestId, cancellationToken).ConfigureAwait(false);
        if (requestIds.Depth is { } depthRequestId)
            await _transport.UnsubscribeMarketDepthAsync(depthRequestId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the key has no subscription. It also returns null when enabling while not
    /// Connected or before a market-data request id exists. In that case TemporaryDepthRequested is
    /// still set, so the request stays recorded on the state without starting a depth feed now.
    /// </summary>
    public async Task<BrokerFeedSubscriptionResult?> SetTemporaryDepthAsync(
        string instrumentKey,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SubscriptionState? state;
            lock (_subscriptionsGate)
            {
                _subscriptions.TryGetValue(instrumentKey, out state);
            }
            if (state is null)
            {
                return null;
            }

            if (enabled)
            {
                state.TemporaryDepthRequested = true;
                if (!(Snapshot.State == BrokerConnectionState.Connected
                    && state.MarketDataRequestId is not null))
                {
                    return null;
                }

                // A depth id that was not rejected means the feed is live, so its id is reported
                // back with AlreadyActive.
                if (state.DepthRequestId is { } existing && !state.DepthRejected)
                {
                    return DepthResult(
                        BrokerFeedSubscriptionState.AlreadyActive,
                        existing,
                        "Depth already active.");
                }

                // A rejected depth id is torn down before a fresh attempt. Its route goes first so
                // later events for it are not routed. The depth book is reset only after
                // DrainMarketEventsAsync returns, and it gets a new timestamp and no request id.
                if (state.DepthRequestId is { } rejected)
                {
                    _routes.TryRemove(rejected, out _);
                    await _transport.UnsubscribeMarketDepthAsync(rejected, cancellationToken).ConfigureAwait(false);
                    state.DepthRequestId = null;
                    await DrainMarketEventsAsync(cancellationToken, false).ConfigureAwait(false);
                    state.Depth.Reset(
                        state.Instrument.StableKey,
                        _timeProvider.GetUtcNow(),
                        null);
                }

                // A broker-capability skip returns Skipped without calling ReplaceDepthResult, and
                // TemporaryDepthRequested stays true.
                if (state.Request.IsFeedDisabledByBrokerCapability(BrokerFeedKind.Depth))
                {
                    return new BrokerFeedSubscriptionResult
                    {
                        Feed = BrokerFeedKind.Depth,
                        State = BrokerFeedSubscriptionState.Skipped,
                        IsOptional = true,
                        IsBrokerCapabilitySkip = true,
                        Message = "Depth unavailable for this contract or account."
                    };
                }

                // Depth is activated as an optional feed. The delegate maps the instrument to a
                // contract at call time, and AssignDepthRequest records whatever request id the
                // transport hands back.
                var result = await ActivateFeedAsync(
                    state,
                    BrokerFeedKind.Depth,
                    isOptional: true,
                    subscribeAsync: () => _transport.SubscribeMarketDepthAsync(
                        OfficialIbContractMapper.ToContract(state.Instrument),
                        cancellationToken),
                    assignRequestId: requestId => AssignDepthRequest(state, requestId),
                    cancellationToken).ConfigureAwait(false);
                state.ReplaceDepthResult(result);
                return result;
            }

            // When the instrument's own preference enables depth, turning the temporary toggle off
            // only clears the flag. The reported id may be null if no depth feed was running.
            if (state.Request.IsFeedEnabled(BrokerFeedKind.Depth))
            {
                state.TemporaryDepthRequested = false;
                return DepthResult(
                    BrokerFeedSubscriptionState.AlreadyActive,
                    state.DepthRequestId,
                    "Depth remains enabled by the instrument preference.");
            }

            // Here the unsubscribe is sent before the route is removed. The reset time comes from
            // DateTimeOffset.UtcNow rather than _timeProvider, unlike the rejected-depth path
            // above.
            if (state.DepthRequestId is { } requestId)
            {
                await _transport.UnsubscribeMarketDepthAsync(requestId, cancellationToken).ConfigureAwait(false);
                _routes.TryRemove(requestId, out _);
                state.DepthRequestId = null;
                state.Depth.Reset(state.Instrument.StableKey, DateTimeOffset.UtcNow, null);
            }

            state.TemporaryDepthRequested = false;
            // The stored depth result becomes Skipped with no request id, whether or not a feed
            // had been running.
            var stopped = DepthResult(
                BrokerFeedSubscriptionState.Skipped,
                null,
                "Depth stopped when the Trade window was hidden.");
            state.ReplaceDepthResult(stopped);
            return stopped;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Every depth result built here is flagged optional. Only the capability-skip result above
    /// sets IsBrokerCapabilitySkip.
    /// </summary>
    private static BrokerFeedSubscriptionResult DepthResult(BrokerFeedSubscriptionState state, int? requestId, string message) => new()
    {
        Feed = BrokerFeedKind.Depth,
        State = state,
        IsOptional = true,
        RequestId = requestId,
        Message = message
    };

    /// <summary>
    /// Maps the anchor request onto the general backfill request. The instrument key is normalized,
    /// the time zone comes from the anchor, and the reason is tagged "base100-backfill". Only the
    /// request is null-checked here; the instrument is checked by the overload.
    /// </summary>
    public async Task<IReadOnlyList<RealtimeBarSnapshot>> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        Base100AnchorBackfillRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await BackfillHistoricalRealtimeBarsAsync(
            instrument,
            new HistoricalRealtimeBarBackfillRequest
            {
                InstrumentKey = Base100AnchorBackfillRequest.NormalizeInstrumentKey(request.InstrumentKey),
                EndTimestampUtc = request.EndTimestampUtc,
                Duration = request.Duration,
                BarSize = request.BarSize,
                WhatToShow = request.WhatToShow,
                UseRegularTradingHours = request.UseRegularTradingHours,
                DateFormat = request.DateFormat,
                TimeZoneId = request.Anchor.TimeZoneId,
                Reason = "base100-backfill"
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RealtimeBarSnapshot>> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        HistoricalRealtimeBarBackfillRequest request,
        CancellationToken cancellationToken = default)
    {
        // The connection check comes before the null checks, so a disconnected call with null
        // arguments fails on the connection first.
        EnsureConnectedForOperation("request historical bars");
        ArgumentNullException.ThrowIfNull(instrument);
        ArgumentNullException.ThrowIfNull(request);

        // A positive ConId is taken as already resolved. Anything else goes through ResolveAsync
        // before a contract is built.
        var resolved = instrument.ConId > 0
            ? instrument
            : await ResolveAsync(instrument, cancellationToken).ConfigureAwait(false);
        var contract = OfficialIbContractMapper.ToContract(resolved);
        // A SMART-routed stock whose primary exchange is SBF is sent with exchange SBF, but only
        // when the request is for 1 day TRADES bars in regular trading hours. Any other
        // combination keeps the mapped exchange.
        if (resolved.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase)
            && resolved.Exchange.Equals("SMART", StringComparison.OrdinalIgnoreCase)
            && resolved.PrimaryExchange.Equals("SBF", StringComparison.OrdinalIgnoreCase)
            && request.BarSize.Equals("1 day", StringComparison.OrdinalIgnoreCase)
            && request.WhatToShow.Equals("TRADES", StringComparison.OrdinalIgnoreCase)
            && request.UseRegularTradingHours)
        {
            contract.Exchange = "SBF";
        }
        IReadOnlyList<OfficialIbHistoricalBar> bars;
        try
        {
            bars = await _transport.RequestHistoricalDataAsync(
                contract,
                new OfficialIbHistoricalDataRequest
                {
                    EndDateTime = FormatHistoricalEndDateTime(request),
                    Duration = FormatHistoricalDuration(request),
                    BarSize = request.BarSize,
                    WhatToShow = request.WhatToShow,
                    UseRegularTradingHours = request.UseRegularTradingHours,
                    DateFormat = request.DateFormat,
                    InstrumentKey = request.InstrumentKey,
                    InstrumentLabel = ResolveDiagnosticInstrumentLabel(resolved),
                    Operation = request.Reason,
                    PacingChanged = request.PacingChanged
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OfficialIbRequestException exception) when (exception.IsHistoricalNoData)
        {
            // Only the transport's no-data errors become HistoricalDataNoDataException, keeping
            // the message, error code and inner exception. Every other exception propagates
            // unchanged.
            throw new HistoricalDataNoDataException(exception.Message, exception.ErrorCode, exception);
        }

        // Each bar is converted using the request's key and settings, then sorted ascending.
        // OrderBy is stable, so bars with equal timestamps keep the transport's order.
        return bars.Select(bar => ToRealtimeBarSnapshot(request.InstrumentKey, request, bar))
            .OrderBy(bar => bar.TimestampUtc)
            .ToArray();
    }

    public async Task<HistoricalMarketDataBatch> BackfillHistoricalTicksAsync(
        ResolvedInstrument instrument,
        HistoricalTicksBackfillRequest request,
        CancellationToken cancellationToken = default)
    {
        EnsureConnectedForOperation("request historical ticks");
        ArgumentNullException.ThrowIfNull(instrument);
        ArgumentNullException.ThrowIfNull(request);
        var resolved = instrument.ConId > 0
            ? instrument
            : await ResolveAsync(instrument, cancellationToken).ConfigureAwait(false);
        var result = await _transport.RequestHistoricalTicksAsync(
            OfficialIbContractMapper.ToContract(resolved),
            new OfficialIbHistoricalTicksRequest
            {
                OpportunisticRepair = request.OpportunisticRepair,
                EndDateTime = FormatHistoricalTicksEndDateTime(request),
                WhatToShow = request.WhatToShow,
                UseRegularTradingHours = request.UseRegularTradingHours,
                IgnoreSize = request.IgnoreSize,
                InstrumentKey = request.InstrumentKey,
                InstrumentLabel = ResolveDiagnosticInstrumentLabel(resolved),
                Operation = request.Reason
            },
            cancellationToken).ConfigureAwait(false);
        // The counter gives identical prints distinct observation ids. Two ticks of key K at
        // second 1700000000, price 10.5, size 100, exchange X become
        // history:K:1700000000:10.5:100:X:0 and …:1. The count is taken inside Select, so
        // numbering follows the transport's order before sorting, and ToArray enumerates it
        // exactly once.
        var occurrences = new Dictionary<string, int>();
        var trades = result.Trades
            .Select(tick =>
            {
                // Invariant formatting keeps the decimal separator in the id the same on every
                // culture. The fingerprint uses the key untrimmed, while InstrumentKey below is
                // trimmed.
                var fingerprint = FormattableString.Invariant(
                    $"{request.InstrumentKey}:{tick.UnixTimeSeconds}:{tick.Price}:{tick.Size}:{tick.Exchange}");
                var occurrence = occurrences.GetValueOrDefault(fingerprint);
                occurrences[fingerprint] = occurrence + 1;
                return new TradePrint
                {
                    ObservationId = $"history:{fingerprint}:{occurrence}",
                    Source = MarketTradeSource.HistoricalTicks,
                    SchemaVersion = 1,
                    ReceivedAtUtc = _timeProvider.GetUtcNow(),
                    RequestedExchange = resolved.Exchange,
                    PrimaryExchange = resolved.PrimaryExchange,
                    Unreported = tick.Unreported,
                    InstrumentKey = request.InstrumentKey.Trim(),
                    TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(tick.UnixTimeSeconds),
                    Price = tick.Price,
                    Size = tick.Size,
                    Exchange = tick.Exchange,
                    SpecialConditions = tick.SpecialConditions
                };
            })
            .OrderBy(tick => tick.TimestampUtc)
            .ToArray();
        // A midpoint becomes a quote whose bid and ask are both the midpoint, with zero sizes.
        // Bid/ask ticks come first in the concatenation, so at equal timestamps the stable sort
        // keeps them ahead of midpoints.
        var quotes = result.BidAsk
            .Select(tick => ToHistoricalQuote(
                request.InstrumentKey,
                tick.UnixTimeSeconds,
                tick.BidPrice,
                tick.AskPrice,
                tick.BidSize,
                tick.AskSize))
            .Concat(result.Midpoints.Select(tick => ToHistoricalQuote(
                request.InstrumentKey,
                tick.UnixTimeSeconds,
                tick.Price,
                tick.Price,
                0m,
                0m)))
            .OrderBy(tick => tick.TimestampUtc)
            .ToArray();
        return new HistoricalMarketDataBatch
        {
            Trades = trades,
            Quotes = quotes
        };
    }

    /// <summary>
    /// Disconnect runs first, while the transport and lifecycle gate still exist, and only then are
    /// they disposed, also when disconnecting throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await DisconnectAsync().ConfigureAwait(false); }
        finally
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
            _lifecycleGate.Dispose();
        }
    }

    /// <summary>
    /// _sessionMetadataEpoch is cleared first, so the first session event of the new connection
    /// counts as a new epoch. The loss version is read before connecting. Checking it after the
    /// pumps start and again under the snapshot lock lets a loss recorded by ApplySessionEvent
    /// during the connect be noticed.
    /// </summary>
    private async Task ConnectTransportAsync(
        BrokerSessionOptions options,
        bool isReconnect,
        CancellationToken cancellationToken,
        bool restoreSubscriptions = false)
    {
        lock (_snapshotGate)
        {
            _sessionMetadataEpoch = string.Empty;
            UpdateSnapshot(ClearConnectionMetadata);
        }

        var lossVersion = Volatile.Read(ref _connectionLossVersion);
        options = await ConnectWithClientIdRetryAsync(options, cancellationToken).ConfigureAwait(false);
        // The pumps start before rehydration, so session and market events are flowing while the
        // subscriptions are restored.
        StartPumps();
        EnsureConnectionUnchanged(lossVersion);
        if (isReconnect || restoreSubscriptions)
        {
            await RehydrateSubscriptionsAsync(lossVersion, cancellationToken).ConfigureAwait(false);
        }

        lock (_snapshotGate)
        {
            EnsureConnectionUnchanged(lossVersion);
            // If a session event has already adopted the current epoch, the metadata it delivered
            // is kept. Otherwise any stale metadata is cleared here and the epoch is adopted.
            if (_sessionMetadataEpoch != _transport.ConnectionEpoch)
            {
                UpdateSnapshot(ClearConnectionMetadata);
                _sessionMetadataEpoch = _transport.ConnectionEpoch;
            }

            // The snapshot takes the options that actually connected, which may carry a different
            // client id than requested. The reconnect attempt counter returns to zero, and any
            // capture pause is cleared.
            UpdateSnapshot(current => current with
            {
                Host = options.Host,
                Port = options.Port,
                ClientId = options.ClientId,
                State = BrokerConnectionState.Connected,
                CapturePause = null,
                ConnectedAtUtc = DateTimeOffset.UtcNow,
                ServerVersion = _transport.ServerVersion,
                ServerTime = _transport.ServerTime,
                ReconnectAttempt = 0,
                StatusMessage = isReconnect ? "Reconnected." : "Connected."
            });
        }
    }

    /// <summary>
    /// Tries client ids from the requested one through requested+64 inclusive: for 7, that is 7
    /// through 71. AlreadyConnected and SocketOccupiedStale move on to the next id.
    /// SocketOccupiedIncomplete stops at once with a restart message, as does the last candidate.
    /// Every failure puts the snapshot's previous client id back.
    /// </summary>
    private async Task<BrokerSessionOptions> ConnectWithFreeClientIdAsync(
        BrokerSessionOptions options,
        CancellationToken cancellationToken)
    {
        var requested = options.ClientId;
        var ceiling = requested + 64;
        for (var candidate = requested; candidate <= ceiling; candidate++)
        {
            int previousClientId;
            var candidateOptions = options with { ClientId = candidate };
            lock (_snapshotGate)
            {
                // The earlier client id is saved so that every failure path can restore it in the
                // snapshot.
                previousClientId = Snapshot.ClientId;
                UpdateSnapshot(current =>
                    current with { ClientId = candidate, StatusMessage = $"Connecting with Client ID {candidate}..." });
            }

            try
            {
                await _transport.ConnectAsync(candidateOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (OfficialIbConnectionException exception) when (exception.Reason is OfficialIbConnectionFailureReason.AlreadyConnected or OfficialIbConnectionFailureReason.SocketOccupiedIncomplete or OfficialIbConnectionFailureReason.SocketOccupiedStale)
            {
                var nextAttemptIsSafe = exception.Reason is OfficialIbConnectionFailureReason.AlreadyConnected
                    or OfficialIbConnectionFailureReason.SocketOccupiedStale;
                if (candidate == ceiling || !nextAttemptIsSafe)
                {
                    var message = nextAttemptIsSafe
                        ? $"No stable Client ID was available from {requested} through {ceiling}."
                        : "Official IB TWS is already retaining an in-process partial session. Restart TWS once, then reconnect.";
                    lock (_snapshotGate)
                    {
                        UpdateSnapshot(current => current with { ClientId = previousClientId, StatusMessage = message });
                    }
                    throw new OfficialIbConnectionException(
                        OfficialIbConnectionFailureReason.NoFreeClientId,
                        message,
                        exception);
                }

                continue;
            }
            catch
            {
                lock (_snapshotGate)
                {
                    UpdateSnapshot(current => current with { ClientId = previousClientId });
                }
                throw;
            }

            // When an id other than the requested one succeeded, the transport is disconnected and
            // connected again with the same candidate options before those options are returned.
            if (candidate != requested)
            {
                await _transport.DisconnectAsync(default).ConfigureAwait(false);
                await _transport.ConnectAsync(candidateOptions, cancellationToken).ConfigureAwait(false);
            }
            return candidateOptions;
        }

        // Reached only when the loop body never runs, for example when requested+64 overflows in
        // unchecked arithmetic and ceiling ends up below requested.
        throw new OfficialIbConnectionException(
            OfficialIbConnectionFailureReason.NoFreeClientId,
            $"No stable Client ID was available from {requested} through {ceiling}.");
    }

    /// <summary>
    /// A non-null _pumpCancellation means the pumps are already running, which makes repeated calls
    /// no-ops. All three pumps share one token, which the market pump also passes into
    /// ApplyMarketEventAsync.
    /// </summary>
    private void StartPumps()
    {
        if (_pumpCancellation is not null)
        {
            return;
        }

        _marketDeliveryStarted = true;
        _pumpCancellation = new CancellationTokenSource();
        var cancellationToken = _pumpCancellation.Token;
        _sessionPump = PumpAsync(_transport.ReadSessionEventsAsync(cancellationToken), ApplySessionEvent, cancellationToken);
        _diagnosticPump = PumpAsync(_transport.ReadDiagnosticsAsync(cancellationToken), EmitDiagnosticAsync, cancellationToken);
        _marketPump = PumpAsync(
            _transport.ReadMarketEventsAsync(cancellationToken),
            item => ApplyMarketEventAsync(item, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// The finally block disposes the token source and clears every pump field even when a pump
    /// faults, so StartPumps can run again. OfType drops null tasks, and the first pump exception
    /// surfaces from WhenAll.
    /// </summary>
    private async Task StopPumpsAsync()
    {
        if (_pumpCancellation is null)
        {
            return;
        }

        var cancellation = _pumpCancellation;
        cancellation.Cancel();
        try
        {
            await Task.WhenAll(new[] { _sessionPump, _diagnosticPump, _marketPump }.OfType<Task>()).ConfigureAwait(false);
        }
        finally
        {
            cancellation.Dispose();
            _pumpCancellation = null;
            _sessionPump = _diagnosticPump = _marketPump = null;
        }
    }

    /// <summary>
    /// An event stamped with another epoch is dropped, while an event with an empty epoch passes
    /// this check.
    /// </summary>
    private void ApplySessionEvent(OfficialIbSessionEvent @event)
    {
        if (!string.IsNullOrEmpty(@event.ConnectionEpoch) && @event.ConnectionEpoch != _transport.ConnectionEpoch)
        {
            return;
        }

        // A capture pause must carry the current epoch itself, even when the event had none. It
        // withdraws any pending reconnect request, cancels a running reconnect, and marks the
        // connection Degraded with the pause reason as the message.
        if (@event.CapturePause is { } pause)
        {
            if (pause.ConnectionEpoch != _transport.ConnectionEpoch)
            {
                return;
            }
            lock (_reconnectGate)
            {
                _reconnectRequested = false;
                _reconnectCancellation?.Cancel();
            }
            UpdateSnapshot(current => current with
            {
                State = BrokerConnectionState.Degraded,
                CapturePause = pause,
                StatusMessage = pause.Reason.ToString()
            });
            return;
        }

        if (@event.ConnectionClosed)
        {
            // A close is ignored during a manual disconnect, while suppression is set, when the
            // transport reports it as local, or while the snapshot says Disconnecting.
            if (_manualDisconnectRequested || _suppressConnectionClosed || @event.IsLocalDisconnect
                || Snapshot.State == BrokerConnectionState.Disconnecting)
            {
                return;
            }
            lock (_snapshotGate)
            {
                // The epoch is checked again under the snapshot lock, the same lock
                // ConnectTransportAsync uses when it compares loss versions.
                if (!string.IsNullOrEmpty(@event.ConnectionEpoch)
                    && @event.ConnectionEpoch != _transport.ConnectionEpoch)
                {
                    return;
                }

                Volatile.Write(ref _lastConnectionLossEpoch, @event.ConnectionEpoch);
                // Bumping the loss version is what makes EnsureConnectionUnchanged in an in-flight
                // ConnectTransportAsync notice this loss.
                Interlocked.Increment(ref _connectionLossVersion);
                UpdateSnapshot(current => current with
                {
                    State = BrokerConnectionState.Degraded,
                    ConnectedAtUtc = null,
                    StatusMessage = "Connection lost."
                });
            }
            // The reconnect loop is queued after the lock has been released.
            QueueReconnectLoop();
            return;
        }

        // Any other current-epoch session event marks the connection Connected, which also clears an
        // earlier Degraded state, and carries its accounts, next order id and server details into
        // the snapshot. The first event of a new epoch discards the previous epoch's metadata.
        lock (_snapshotGate)
        {
            var newEpoch = _sessionMetadataEpoch != _transport.ConnectionEpoch;
            _sessionMetadataEpoch = _transport.ConnectionEpoch;
            UpdateSnapshot(previous =>
            {
                // On a new epoch, ConnectedAtUtc is also cleared, so the assignment below takes
                // this event's timestamp. A null event field keeps the previous value, and
                // ServerTimeReceivedAtUtc changes only on a server-time response.
                var current = newEpoch ? ClearConnectionMetadata(previous) with { ConnectedAtUtc = null } : previous;
                return current with
                {
                    State = BrokerConnectionState.Connected,
                    ManagedAccounts = @event.ManagedAccounts ?? current.ManagedAccounts,
                    NextValidOrderId = @event.NextValidOrderId ?? current.NextValidOrderId,
                    ServerVersion = @event.ServerVersion ?? current.ServerVersion,
                    ServerTime = @event.ServerTime ?? current.ServerTime,
                    ServerTimeReceivedAtUtc = @event.IsServerTimeResponse ? @event.TimestampUtc : current.ServerTimeReceivedAtUtc,
                    ConnectedAtUtc = current.ConnectedAtUtc ?? @event.TimestampUtc
                };
            });
        }
    }
}
