/*
 * Wraps an official IB transport as a broker session client covering connection lifecycle, order,
 * portfolio and trading calls, and market-data streams. Order operations read the composed
 * Snapshot, check that the connection is still the one the plan was built against and that the
 * account is among the managed accounts, then forward to the transport. Session updates,
 * diagnostics and typed market data are exposed through unbounded channels, and the typed readers
 * refuse to run once ordered delivery is selected. Connect, disconnect, feed toggling and
 * API-write changes serialize on a single-permit semaphore and record their outcome through
 * UpdateSnapshot.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;
using DorneRa.Streaming;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient : IBrokerSessionClient, IAsyncDisposable, IBrokerPortfolioClient, IBrokerTradingClient, IBrokerOrderClient, IOrderedBrokerMarketClient, IMarketCaptureHealthProvider
{
    /// <summary>
    /// Every broker call and all live write-access state come from this transport.
    /// </summary>
    private readonly IOfficialIbTransport _transport;
    /// <summary>
    /// Created in the constructor with a 10,000 limit and the injected time provider;
    /// DisconnectAsync drains it before stopping pumps.
    /// </summary>
    private readonly MeasuredCaptureQueue<BrokerMarketMessage> _marketEvents;
    /// <summary>
    /// When set, every typed Read*Async method throws, so the ordered and typed market paths are
    /// never both in use.
    /// </summary>
    private bool _orderedMarketDelivery;
    /// <summary>
    /// Set by each typed market reader when it is first requested.
    /// </summary>
    private bool _typedMarketReaderSelected;
    private bool _marketDeliveryStarted;

    /// <summary>
    /// Returns null when the instrument has no subscription, when the session is not Connected, or
    /// when enabling while a bars request id already exists. Otherwise it returns the feed result,
    /// which is also written back into the last activation. The stored request is updated before
    /// the connection check, so the on/off choice is kept even when no transport call is made.
    /// </summary>
    public async Task<BrokerFeedSubscriptionResult?> SetRealtimeBarsEnabledAsync(
        string instrumentKey,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SubscriptionState? state;
            // Keys are matched case-insensitively. The lookup holds _subscriptionsGate because
            // disconnect clears the dictionary under the same lock.
            lock (_subscriptionsGate) _subscriptions.TryGetValue(instrumentKey, out state);
            if (state is null) return null;
            // Bars is first removed and then added back only if needed, so it appears at most
            // once. Example: the list [Depth, Bars] with enabled true and no capability block
            // becomes [Depth].
            var disabled = state.Request.DisabledOptionalFeeds
                .Where(feed => feed != BrokerFeedKind.Bars).ToList();
            if (!enabled || state.Request.IsFeedDisabledByBrokerCapability(BrokerFeedKind.Bars))
                disabled.Add(BrokerFeedKind.Bars);
            state.Request = state.Request with { DisabledOptionalFeeds = disabled };
            // The change is already stored on the request at this point; only the live subscribe
            // or unsubscribe is skipped.
            if (Snapshot.State != BrokerConnectionState.Connected) return null;
            BrokerFeedSubscriptionResult result;
            if (enabled)
            {
                // An existing request id means bars are already streaming, so a second
                // subscription is not opened.
                if (state.RealtimeBarsRequestId.HasValue) return null;
                // The subscribe call and a callback that records the returned request id on the
                // state are handed over, so the id is only set by the activation path.
                result = await ActivateOptionalFeedAsync(state, BrokerFeedKind.Bars,
                    () => _transport.SubscribeRealtimeBarsAsync(OfficialIbContractMapper.ToContract(state.Instrument), cancellationToken),
                    id => state.RealtimeBarsRequestId = id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                if (state.RealtimeBarsRequestId is { } requestId)
                {
                    // The transport unsubscribe runs first. If it throws, the route and stored
                    // request id stay in place and still match the live subscription.
                    await _transport.UnsubscribeRealtimeBarsAsync(requestId, cancellationToken).ConfigureAwait(false);
                    _routes.TryRemove(requestId, out _);
                    state.RealtimeBarsRequestId = null;
                }
                // A Skipped result is returned for every disable, including when no bars
                // subscription was active.
                result = new BrokerFeedSubscriptionResult
                {
                    Feed = BrokerFeedKind.Bars,
                    IsOptional = true,
                    State = BrokerFeedSubscriptionState.Skipped,
                    Message = "Bars waiting for selected session warm-up."
                };
            }
            // The Bars entry in the last activation is replaced and all other feed results are
            // kept. When no activation has been recorded, nothing is patched.
            var activation = state.LastActivation;
            if (activation is not null)
                state.LastActivation = activation with
                {
                    Feeds = activation.Feeds.Where(feed => feed.Feed != BrokerFeedKind.Bars)
                        .Append(result).ToArray()
                };
            return result;
        }
        finally { _lifecycleGate.Release(); }
    }
    /// <summary>
    /// All channels are unbounded, so writers never wait on slow readers and unread items
    /// accumulate in memory. With channel semantics, each item goes to only one reader when several
    /// enumerate the same channel.
    /// </summary>
    private readonly Channel<BrokerSessionSnapshot> _sessionUpdates =
        Channel.CreateUnbounded<BrokerSessionSnapshot>();
    private readonly Channel<IBrokerDiagnosticsEvent> _diagnostics =
        Channel.CreateUnbounded<IBrokerDiagnosticsEvent>();
    private readonly Channel<QuoteTick> _quoteTicks = Channel.CreateUnbounded<QuoteTick>();
    private readonly Channel<RealtimeBarSnapshot> _realtimeBars =
        Channel.CreateUnbounded<RealtimeBarSnapshot>();
    private readonly Channel<TradePrint> _tradePrints = Channel.CreateUnbounded<TradePrint>();
    private readonly Channel<MarketDepthSnapshot> _marketDepth =
        Channel.CreateUnbounded<MarketDepthSnapshot>();
    /// <summary>
    /// A single permit serializes connect, disconnect, bars toggling and API-write changes.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _subscriptionsGate = new();
    private readonly object _snapshotGate = new();
    /// <summary>
    /// Keyed by instrument key and compared case-insensitively, so keys differing only in case
    /// share one state.
    /// </summary>
    private readonly Dictionary<string, SubscriptionState> _subscriptions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps transport request ids to routes. An entry is removed when its bars feed is
    /// unsubscribed, and all entries are cleared on disconnect.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, RequestRoute>
        _routes = new();
    private readonly IReadOnlyList<TimeSpan> _reconnectBackoff;
    private readonly TimeProvider _timeProvider;
    private BrokerSessionOptions? _lastOptions;
    private CancellationTokenSource? _pumpCancellation;
    private CancellationTokenSource? _reconnectCancellation;
    private Task? _reconnectLoop;
    private Task? _sessionPump;
    private Task? _diagnosticPump;
    private Task? _marketPump;
    /// <summary>
    /// Set at the start of DisconnectAsync before the gate is taken, and cleared by each manual
    /// connect.
    /// </summary>
    private volatile bool _manualDisconnectRequested;
    private volatile bool _suppressConnectionClosed;
    private BrokerSessionSnapshot _snapshot = new();
    private long _derivedBarSequence;
    private readonly object _orderedReaderGate = new();
    private readonly HashSet<TaskCompletionSource> _pendingMarketBarriers = new();
    private int _orderedReaderActive;
    /// <summary>
    /// ConnectCoreAsync reapplies these same starting arguments whenever the transport connection
    /// epoch changes.
    /// </summary>
    private AdaptiveSubscriptionCapacity _quoteCapacity = new(100, 10);
    private AdaptiveSubscriptionCapacity _precisionCapacity = new(5, 5);
    private AdaptiveSubscriptionCapacity _depthCapacity = new(3, 1);
    private readonly object _reconnectGate = new();
    private string? _capacityEpoch;
    /// <summary>
    /// Reset to empty only after a manual connect succeeds.
    /// </summary>
    private string _lastConnectionLossEpoch = string.Empty;
    private string _sessionMetadataEpoch = string.Empty;
    private bool _reconnectRequested;
    /// <summary>
    /// Counts manual connects in progress. It is incremented and decremented inside the lifecycle
    /// gate, and the finally block undoes the increment on failure too.
    /// </summary>
    private int _manualConnectOperations;
    private long _connectionLossVersion;

    public OfficialBrokerSessionClient()
        : this(new OfficialIbTransport()) { }

    /// <summary>
    /// A null or empty backoff list falls back to DefaultReconnectBackoff. A non-empty list is
    /// copied into an array, so later changes by the caller do not affect it.
    /// </summary>
    internal OfficialBrokerSessionClient(
        IOfficialIbTransport transport,
        IReadOnlyList<TimeSpan>? reconnectBackoff = null,
        TimeProvider? timeProvider = null)
    {
        _transport = transport;
        _reconnectBackoff = reconnectBackoff is { Count: > 0 }
            ? reconnectBackoff.ToArray() : DefaultReconnectBackoff;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _marketEvents = new("normalized-market", 10_000, _timeProvider);
    }

    /// <summary>
    /// Each read starts from a volatile read of the stored snapshot, overlays any capture pause,
    /// adds subscription usage, and then replaces the four write-access fields with the transport's
    /// live values. The write-access fields therefore never come from the stored copy.
    /// </summary>
    public BrokerSessionSnapshot Snapshot
    {
        get
        {
            var snapshot = WithSubscriptionUsage(WithCapturePause(Volatile.Read(ref _snapshot)));
            return snapshot with
            {
                RealAccountApiWritesEnabled = _transport.RealAccountApiWritesEnabled,
                DemoAccountApiWritesDisabled = _transport.DemoAccountApiWritesDisabled,
                ApiWriteAccessCheck = _transport.ApiWriteAccessCheck,
                ApiWriteAccessMessage = _transport.ApiWriteAccessMessage
            };
        }
    }

    /// <summary>
    /// A pause is applied only when it belongs to the transport's current connection epoch and the
    /// snapshot is not Disconnected. A pause from an earlier epoch is ignored.
    /// </summary>
    private BrokerSessionSnapshot WithCapturePause(BrokerSessionSnapshot snapshot)
    {
        var pause = _transport.CapturePause;
        if (pause is null || pause.ConnectionEpoch != _transport.ConnectionEpoch ||
            snapshot.State == BrokerConnectionState.Disconnected)
        {
            return snapshot;
        }
        // If the stored snapshot already shows this exact pause, its status message is kept.
        // Otherwise the pause reason becomes the message.
        var message = snapshot.State == BrokerConnectionState.PausingCapture &&
            snapshot.CapturePause == pause ? snapshot.StatusMessage : pause.Reason;
        // ManagedAccounts is emptied, so every account check that splits this list fails while
        // capture is paused.
        return snapshot with
        {
            State = BrokerConnectionState.PausingCapture,
            CapturePause = pause,
            ManagedAccounts = string.Empty,
            LastDisconnectUtc = pause.TimestampUtc,
            StatusMessage = message
        };
    }

    /// <summary>
    /// The gate is held only for the checks. It is released during the transport call, so other
    /// lifecycle operations can run meanwhile, and the epoch captured beforehand ties the transport
    /// call to that connection.
    /// </summary>
    public async Task SetApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        string epoch;
        try
        {
            EnsureConnectedForOperation("change API order access");
            epoch = _transport.ConnectionEpoch;
        }
        finally { _lifecycleGate.Release(); }
        await _transport.SetApiWritesEnabledAsync(epoch, expectedAccounts, enabled, cancellationToken);
        // Once the transport call returns, the connection is checked again before anything is
        // stored. If the session dropped meanwhile, this throws and the stored snapshot is left
        // unchanged.
        await _lifecycleGate.WaitAsync();
        try
        {
            EnsureConnectedForOperation("change API order access");
            UpdateSnapshot(current => current with
            {
                RealAccountApiWritesEnabled = _transport.RealAccountApiWritesEnabled,
                DemoAccountApiWritesDisabled = _transport.DemoAccountApiWritesDisabled,
                ApiWriteAccessCheck = _transport.ApiWriteAccessCheck,
                ApiWriteAccessMessage = _transport.ApiWriteAccessMessage
            });
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Delegates unchanged to SetApiWritesEnabledAsync.
    /// </summary>
    public Task SetRealAccountApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
        => SetApiWritesEnabledAsync(expectedConnection, expectedAccounts, enabled, cancellationToken);

    public Task<OrderIdReservation> ReserveProtectionIdAsync(CancellationToken cancellationToken = default)
        => _transport.ReserveProtectionIdAsync(cancellationToken);
    /// <summary>
    /// Valid only while Connected, with the same ConnectedAtUtc as the plan's connection, and while
    /// the transport still accepts the reservation. A reconnect changes ConnectedAtUtc and so
    /// invalidates older plans.
    /// </summary>
    public bool IsProtectionReservationCurrent(OrderProtectionPlan plan)
    {
        var snapshot = Snapshot;
        return snapshot.State == BrokerConnectionState.Connected &&
            snapshot.ConnectedAtUtc == plan.Exposure.Connection.ConnectedAtUtc &&
            _transport.IsProtectionReservationCurrent(plan);
    }
    /// <summary>
    /// Managed accounts are split on commas with empty entries removed and whitespace trimmed, so
    /// "A1, A2" yields ["A1", "A2"]. The match is exact and case-sensitive.
    /// </summary>
    public Task SendProtectionAsync(OrderProtectionPlan plan, CancellationToken cancellationToken = default)
    {
        if (!IsProtectionReservationCurrent(plan) ||
            !Snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Exposure.Parent.Plan.Draft.Account))
            throw new InvalidOperationException(
                "Protection account or connection is no longer current.");
        return _transport.SendProtectionAsync(plan, cancellationToken);
    }
    public Task<OrderIdReservation> ReserveLiquidationIdAsync(CancellationToken cancellationToken = default)
        => _transport.ReserveLiquidationIdAsync(cancellationToken);
    /// <summary>
    /// Uses the same three conditions as the protection check, applied to the liquidation plan's
    /// connection.
    /// </summary>
    public bool IsLiquidationReservationCurrent(OrderLiquidationPlan plan)
    {
        var snapshot = Snapshot;
        return snapshot.State == BrokerConnectionState.Connected &&
            snapshot.ConnectedAtUtc == plan.Connection.ConnectedAtUtc &&
            _transport.IsLiquidationReservationCurrent(plan);
    }
    public Task SendLiquidationAsync(OrderLiquidationPlan plan, CancellationToken cancellationToken = default)
    {
        if (!IsLiquidationReservationCurrent(plan) ||
            !Snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Parent.Plan.Draft.Account))
            throw new InvalidOperationException(
                "Liquidation account or connection is no longer current.");
        return _transport.SendLiquidationAsync(plan, cancellationToken);
    }
    public Task<OrderIdReservation> ReserveBracketIdsAsync(CancellationToken cancellationToken = default)
        => _transport.ReserveBracketIdsAsync(cancellationToken);
    public void ReleaseReservation(OrderIdReservation reservation) => _transport.ReleaseReservation(reservation);
    /// <summary>
    /// Each Snapshot access rebuilds the composed snapshot. The state and timestamp are therefore
    /// read from two separate snapshots.
    /// </summary>
    public bool IsReservationCurrent(PreparedBracket plan) =>
        Snapshot.State == BrokerConnectionState.Connected &&
        Snapshot.ConnectedAtUtc == plan.Connection.ConnectedAtUtc &&
        _transport.IsReservationCurrent(plan);
    /// <summary>
    /// Unlike the reservation checks, this compares the full connection identity built from the
    /// snapshot, and it also requires ConnectedAtUtc to be set.
    /// </summary>
    public Task CancelOrderAsync(string operationId, OrderCancellationPlan plan, CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected || snapshot.ConnectedAtUtc is null ||
            BrokerConnectionIdentity.From(snapshot) != plan.Connection ||
            !snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Target.Order.Account))
            throw new InvalidOperationException("Cancellation account or connection is no longer current.");
        return _transport.CancelOrderAsync(operationId, plan, cancellationToken);
    }
    /// <summary>
    /// Uses the same identity and account checks as cancellation before the amendment is forwarded.
    /// </summary>
    public Task AmendOrderAsync(
        string operationId,
        OrderAmendmentPlan plan,
        CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected ||
            snapshot.ConnectedAtUtc is null ||
            BrokerConnectionIdentity.From(snapshot) != plan.Connection ||
            !snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Target.Order.Account))
            throw new InvalidOperationException(
                "Amendment account or connection is no longer current.");
        return _transport.AmendOrderAsync(operationId, plan, cancellationToken);
    }
    /// <summary>
    /// Review calls are also rejected unless the identity and account still match, so no review is
    /// requested for a stale connection.
    /// </summary>
    public Task<OrderAmendmentNativeReview> ReviewAmendmentWithQuantityEvidenceAsync(
        OrderAmendmentPlan plan,
        CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected ||
            snapshot.ConnectedAtUtc is null ||
            BrokerConnectionIdentity.From(snapshot) != plan.Connection ||
            !snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Target.Order.Account))
            throw new InvalidOperationException(
                "Amendment account or connection is no longer current.");
        return _transport.ReviewAmendmentWithQuantityEvidenceAsync(plan, cancellationToken);
    }
    public Task<string> ReviewAmendmentAsync(OrderAmendmentPlan plan, CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected || snapshot.ConnectedAtUtc is null ||
            BrokerConnectionIdentity.From(snapshot) != plan.Connection ||
            !snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(plan.Target.Order.Account))
            throw new InvalidOperationException("Amendment account or connection is no longer current.");
        return _transport.ReviewAmendmentAsync(plan, cancellationToken);
    }
    public Task SendBracketAsync(PreparedBracket plan, CancellationToken cancellationToken = default)
    {
        if (!IsReservationCurrent(plan) || !Snapshot.ManagedAccounts.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(plan.Draft.Account))
            throw new InvalidOperationException("Prepared bracket account or connection is no longer current.");
        return _transport.SendBracketAsync(plan, cancellationToken);
    }

    /// <summary>
    /// Both flags come straight from the transport.
    /// </summary>
    public bool SupportsPortfolioDrain => _transport.SupportsPortfolioDrain;
    public bool SupportsTradingDrain => _transport.SupportsTradingDrain;
    public Task StopAndDrainPortfolioAsync(CancellationToken cancellationToken = default)
        => _transport.StopAndDrainPortfolioAsync(cancellationToken);
    public Task StopAndDrainTradingAsync(CancellationToken cancellationToken = default)
        => _transport.StopAndDrainTradingAsync(cancellationToken);

    public IAsyncEnumerable<TradingEvent> ReadTradingEventsAsync(
        CancellationToken cancellationToken = default)
        => _transport.ReadTradingEventsAsync(cancellationToken);

    /// <summary>
    /// Only the connected state and the announced account list are checked here; the connection
    /// identity is not compared.
    /// </summary>
    public Task ObserveTradingAsync(
        string account,
        string generation,
        CancellationToken cancellationToken = default)
    {
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected ||
            !snapshot.ManagedAccounts.Split(
                ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(account))
            throw new InvalidOperationException(
                "Select an account announced by the current connection.");
        return _transport.ObserveTradingAsync(account, generation, cancellationToken);
    }

    public Task StopObservingTradingAsync(CancellationToken cancellationToken = default)
        => _transport.StopObservingTradingAsync(cancellationToken);

    public IAsyncEnumerable<PortfolioEvent> ReadPortfolioEventsAsync(
        CancellationToken cancellationToken = default)
        => _transport.ReadPortfolioEventsAsync(cancellationToken);

    public Task SubscribePortfolioAsync(
        string account,
        string generation,
        CancellationToken cancellationToken = default)
    {
        // The account match uses an explicitly ordinal comparer, which is equivalent to the
        // default string equality the other checks use.
        var snapshot = Snapshot;
        if (snapshot.State != BrokerConnectionState.Connected ||
            !snapshot.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(account, StringComparer.Ordinal))
            throw new InvalidOperationException("Select an account reported by the current IB connection.");
        return _transport.SubscribePortfolioAsync(account, generation, cancellationToken);
    }

    public Task UnsubscribePortfolioAsync(CancellationToken cancellationToken = default)
        => _transport.UnsubscribePortfolioAsync(cancellationToken);

    /// <summary>
    /// All enumerations share one channel reader, so concurrent consumers split the updates between
    /// them rather than each receiving all of them.
    /// </summary>
    public IAsyncEnumerable<BrokerSessionSnapshot> ReadSessionUpdatesAsync(
        CancellationToken cancellationToken = default)
        => _sessionUpdates.Reader.ReadAllAsync(cancellationToken);

    public IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(
        CancellationToken cancellationToken = default)
        => _diagnostics.Reader.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Rejects the call once ordered delivery is active, then marks typed delivery as chosen. The
    /// same pattern repeats for the bar, trade and depth readers.
    /// </summary>
    public IAsyncEnumerable<QuoteTick> ReadQuoteTicksAsync(
        CancellationToken cancellationToken = default)
    {
        if (_orderedMarketDelivery)
            throw new InvalidOperationException("Ordered and typed market streams cannot be mixed.");
        _typedMarketReaderSelected = true;
        return _quoteTicks.Reader.ReadAllAsync(cancellationToken);
    }

    public IAsyncEnumerable<RealtimeBarSnapshot> ReadRealtimeBarsAsync(
        CancellationToken cancellationToken = default)
    {
        if (_orderedMarketDelivery)
            throw new InvalidOperationException("Ordered and typed market streams cannot be mixed.");
        _typedMarketReaderSelected = true;
        return _realtimeBars.Reader.ReadAllAsync(cancellationToken);
    }

    public IAsyncEnumerable<TradePrint> ReadTradePrintsAsync(
        CancellationToken cancellationToken = default)
    {
        if (_orderedMarketDelivery)
            throw new InvalidOperationException("Ordered and typed market streams cannot be mixed.");
        _typedMarketReaderSelected = true;
        return _tradePrints.Reader.ReadAllAsync(cancellationToken);
    }

    public IAsyncEnumerable<MarketDepthSnapshot> ReadMarketDepthAsync(
        CancellationToken cancellationToken = default)
    {
        if (_orderedMarketDelivery)
            throw new InvalidOperationException("Ordered and typed market streams cannot be mixed.");
        _typedMarketReaderSelected = true;
        return _marketDepth.Reader.ReadAllAsync(cancellationToken);
    }

    /// <summary>
    /// Runs under the lifecycle gate. It resets capacities for a new epoch, records the options,
    /// publishes Connecting, connects the transport, and on failure publishes Disconnected and
    /// rethrows.
    /// </summary>
    private async Task ConnectCoreAsync(
        BrokerSessionOptions options,
        CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var epoch = _transport.ConnectionEpoch;
            // Capacities persist across reconnects within the same epoch and start again from
            // their initial values when the transport reports a different epoch.
            if (epoch != _capacityEpoch)
            {
                _quoteCapacity = new(100, 10);
                _precisionCapacity = new(5, 5);
                _depthCapacity = new(3, 1);
                _capacityEpoch = epoch;
            }
            // A manual connect cancels any earlier manual-disconnect request.
            _manualDisconnectRequested = false;
            _lastOptions = options;
            _manualConnectOperations++;
            UpdateSnapshot(current => current with
            {
                State = BrokerConnectionState.Connecting,
                Host = options.Host,
                Port = options.Port,
                ClientId = options.ClientId,
                ReconnectAttempt = 0,
                StatusMessage = "Connecting..."
            });

            try
            {
                await ConnectTransportAsync(options, isReconnect: false, cancellationToken).ConfigureAwait(false);
                // Cleared only on success, so a failed connect leaves the last recorded loss epoch
                // in place.
                _lastConnectionLossEpoch = string.Empty;
            }
            catch (Exception error)
            {
                UpdateSnapshot(current => current with
                {
                    State = BrokerConnectionState.Disconnected,
                    LastDisconnectUtc = _timeProvider.GetUtcNow(),
                    StatusMessage = $"Connection failed: {error.Message}"
                });
                throw;
            }
            finally
            {
                _manualConnectOperations--;
                // Cleared whether the connect succeeded or failed.
                _reconnectRequested = false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// The manual-disconnect flag is set and the reconnect loop is stopped before the gate is
    /// awaited. Teardown then runs in order: transport disconnect, market-event drain, pump
    /// shutdown.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _manualDisconnectRequested = true;
        await StopReconnectLoopAsync().ConfigureAwait(false);
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _transport.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            await DrainMarketEventsAsync(cancellationToken, false).ConfigureAwait(false);
            try { await StopPumpsAsync().ConfigureAwait(false); }
            finally
            {
                // Runs even if stopping the pumps throws, so subscriptions and routes never
                // outlive the disconnect.
                lock (_subscriptionsGate)
                {
                    _subscriptions.Clear();
                    _routes.Clear();
                }
            }
            UpdateSnapshot(current => current with
            {
                State = BrokerConnectionState.Disconnected,
                ReconnectAttempt = 0,
                LastDisconnectUtc = DateTimeOffset.UtcNow,
                StatusMessage = "Disconnected."
            });
        }
        catch (Exception error)
        {
            // On failure, the state becomes PausingCapture rather than Disconnected. The
            // transport's current pause is used, or the existing one if the transport has none,
            // and the error is rethrown after the snapshot is updated.
            var capturePause = _transport.CapturePause;
            UpdateSnapshot(current => current with
            {
                State = BrokerConnectionState.PausingCapture,
                CapturePause = capturePause ?? current.CapturePause,
                StatusMessage = "Disconnected, but market recording could not be drained: " +
                    error.Message
            });
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }
}
