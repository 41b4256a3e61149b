/*
 * Coordinates one broker session. It forwards searches, subscriptions and feed toggles to the
 * session client, and keeps its own session snapshot that it merges with the broker's live
 * subscription state. It also keeps a case-insensitive table of operation snapshots for historical
 * repair work and publishes session and operation updates through unbounded channels. Connecting
 * publishes the new snapshot, resumes repair operations, starts the background pumps and, for the
 * public connect path, drains the two backfill queues. Disconnecting publishes the final snapshot,
 * stops the pumps and marks queued repair operations as cancelled until the next connect.
 */
using System.Threading.Channels;
using System.Collections.Concurrent;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
    private Task? _captureHealthPump;
    private Exception? _captureMonitoringError;
    private const int MaxOperationSnapshots = 250;

    /// <summary>
    /// Read with a volatile read because the health monitor loop writes it from a background task.
    /// </summary>
    public Exception? CaptureMonitoringError => Volatile.Read(ref _captureMonitoringError);

    /// <summary>
    /// The session client and the archive each contribute queue snapshots only if they implement
    /// the health provider interface; otherwise they add nothing. Broker queues come first in the
    /// combined list, followed by archive queues.
    /// </summary>
    public IReadOnlyList<MarketCaptureQueueSnapshot> GetMarketCaptureHealth()
    {
        var brokerQueues = (_sessionClient as IMarketCaptureHealthProvider)?.GetMarketCaptureHealth() ?? [];
        var archiveQueues = (_marketDataArchive as IMarketCaptureHealthProvider)?.GetMarketCaptureHealth() ?? [];
        return [.. brokerQueues, .. archiveQueues];
    }

    /// <summary>
    /// Samples capture health once a second, passes it to a reporter and records each returned
    /// entry as a diagnostic. A failure in one tick is stored in the monitoring error and the loop
    /// continues. Cancellation of the token ends the loop quietly.
    /// </summary>
    private async Task MonitorCaptureHealthAsync(CancellationToken token)
    {
        var reporter = new MarketCaptureHealthReporter(null);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                try
                {
                    var entries = reporter.Observe(GetMarketCaptureHealth());
                    foreach (var entry in entries)
                        await _diagnostics.RecordAsync(entry, token);
                    // The stored error is cleared only on a tick that produced at least one entry,
                    // so a quiet tick leaves an earlier error visible.
                    if (entries.Count > 0)
                        Volatile.Write(ref _captureMonitoringError, null);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    Volatile.Write(ref _captureMonitoringError, exception);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    public Action<ReplayEvent>? MarketObserver { get; set; }
    public Action<TradePrint>? TradeObserver { get; set; }
    public Func<string, CancellationToken, Task>? PrecisionRejected { get; set; }
    public Task<BrokerFeedSubscriptionResult> SetRealtimeBarsEnabledAsync(string key, bool enabled, CancellationToken token = default) => _sessionClient.SetRealtimeBarsEnabledAsync(key, enabled, token);
    public Task SetTransactionPrecisionAsync(string key, bool enabled, CancellationToken token = default) => _sessionClient.SetTransactionPrecisionAsync(key, enabled, token);
    public Task<BrokerFeedSubscriptionResult> RetryMarketDepthAsync(string key, CancellationToken token = default) => _sessionClient.RetryMarketDepthAsync(key, token);
    public Action<BrokerSessionSnapshot>? MarketSessionObserver { get; set; }
    public Action<IReadOnlyList<ReplayEvent>>? MarketBatchObserver { get; set; }
    public void ObserveHistoricalBars(IEnumerable<RealtimeBarSnapshot> bars)
    {
        // Historical bars are always marked as context events and stamped with the current time,
        // not with the bar's own time.
        ObserveBatch(bars.Select(bar => new ReplayEvent { Kind = ReplayEventKind.RealtimeBar, AvailableAtUtc = DateTimeOffset.UtcNow, InstrumentKey = bar.InstrumentKey, IsContext = true, Bar = bar }));
    }

    public void ObserveDailyBars(IEnumerable<DailyBarSnapshot> bars, bool isContext = true)
    {
        ObserveBatch(bars.Select(bar => new ReplayEvent { Kind = ReplayEventKind.DailyBar, AvailableAtUtc = DateTimeOffset.UtcNow, InstrumentKey = bar.InstrumentKey, IsContext = isContext, DailyBar = bar }));
    }

    /// <summary>
    /// A batch observer takes precedence. The lazy sequence is materialized once into an array,
    /// which is when each AvailableAtUtc stamp is taken. Without a batch observer, each event goes
    /// to MarketObserver in turn, and the sequence is still enumerated even when that observer is
    /// null.
    /// </summary>
    private void ObserveBatch(IEnumerable<ReplayEvent> events)
    {
        if (MarketBatchObserver is { } batchObserver)
        {
            batchObserver(events.ToArray());
            return;
        }

        foreach (var marketEvent in events)
            MarketObserver?.Invoke(marketEvent);
    }

    /// <summary>
    /// Unbounded channels, so publishing never waits for a slow reader of session or operation
    /// updates.
    /// </summary>
    private readonly Channel<BrokerSessionSnapshot> _sessionUpdates = Channel.CreateUnbounded<BrokerSessionSnapshot>();
    private readonly Channel<BrokerOperationSnapshot> _operationUpdates = Channel.CreateUnbounded<BrokerOperationSnapshot>();
    /// <summary>
    /// Guards _operations, both repair-id sets and _historicalRepairsStopped; all three are read
    /// and changed together inside this lock.
    /// </summary>
    private readonly object _operationsGate = new();
    private readonly object _capabilityPersistenceGate = new();
    private readonly Dictionary<string, BrokerOperationSnapshot> _operations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of repair operations that were set to Cancelled at disconnect, remembered so that a
    /// reconnect can drop those snapshots for requests that are still queued.
    /// </summary>
    private readonly HashSet<string> _stoppedRepairOperations = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _historicalRepairOperations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<BrokerFeedCapabilityKey, DateTimeOffset> _lastDataCapabilityPersistUtc = new();
    /// <summary>
    /// While true, GetOperationsSnapshot skips refreshing the pending backfill operations.
    /// </summary>
    private bool _historicalRepairsStopped;
    private readonly IBrokerSessionClient _sessionClient;
    private readonly DiagnosticsCoordinator _diagnostics;
    private readonly InstrumentRuntimeCoordinator _runtimeCoordinator;
    private readonly IInstrumentStateStore? _capabilityStore;
    private readonly IMarketDataArchiveStore? _marketDataArchive;
    private readonly IMarketDataArchiveReader? _marketDataArchiveReader;
    private readonly TimeSpan _staleAfter;
    private readonly TimeSpan _staleCheckInterval;
    private TimeSpan _base100BackfillCheckInterval;
    /// <summary>
    /// The coordinator's own copy of the session state. The Snapshot property overlays the broker's
    /// subscription fields on it.
    /// </summary>
    private BrokerSessionSnapshot _snapshot;
    private Task? _orderedMarketPump;
    private Task? _quotePump;
    private Task? _barPump;
    private Task? _tapePump;
    private Task? _depthPump;
    private Task? _diagnosticPump;
    private Task? _sessionPump;
    private Task? _stalePump;
    private Task? _historicalRepairPump;
    private CancellationTokenSource? _pumpCancellation;
    private readonly ConcurrentDictionary<string, QuoteTick> _previousCloseInputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CloseCheck> _closeChecks = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _closeCheckGate = new(1, 1);

    public BrokerSessionCoordinator(
        IBrokerSessionClient sessionClient,
        DiagnosticsCoordinator diagnostics,
        InstrumentRuntimeCoordinator runtimeCoordinator,
        IInstrumentStateStore? capabilityStore = null,
        IMarketDataArchiveStore? marketDataArchive = null,
        IMarketDataArchiveReader? marketDataArchiveReader = null,
        TimeSpan? staleAfter = null,
        TimeSpan? staleCheckInterval = null,
        TimeSpan? base100BackfillCheckInterval = null)
    {
        _sessionClient = sessionClient;
        // Ordered market delivery is switched on at construction, before any connect or
        // subscription, for clients that support it.
        if (_sessionClient is IOrderedBrokerMarketClient orderedClient)
            orderedClient.EnableOrderedMarketDelivery();
        _diagnostics = diagnostics;
        _runtimeCoordinator = runtimeCoordinator;
        _capabilityStore = capabilityStore;
        _marketDataArchive = marketDataArchive;
        // When no reader is passed in, the archive store is also used as the reader if it
        // implements that interface.
        _marketDataArchiveReader = marketDataArchiveReader ?? marketDataArchive as IMarketDataArchiveReader;
        this._staleAfter = staleAfter ?? TimeSpan.FromSeconds(30);
        this._staleCheckInterval = staleCheckInterval ?? TimeSpan.FromSeconds(5);
        // Defaults: a session counts as stale after 30 seconds, staleness is checked every 5
        // seconds, and the Base100 backfill queue is checked every second.
        this._base100BackfillCheckInterval = base100BackfillCheckInterval ?? TimeSpan.FromSeconds(1);
        _snapshot = _sessionClient.Snapshot;
    }

    public BrokerSessionSnapshot Snapshot
    {
        get
        {
            var broker = _sessionClient.Snapshot;
            // While the broker reports a capture pause, its snapshot is returned as it is, without
            // merging in coordinated state.
            if (broker.CapturePause is not null) return broker;
            var coordinated = _snapshot with
            {
                DepthSubscriptions = broker.DepthSubscriptions,
                DepthCapacityEstimate = broker.DepthCapacityEstimate,
                RejectedDepthQuotaInstruments = broker.RejectedDepthQuotaInstruments,
                MarketDataSubscriptions = broker.MarketDataSubscriptions,
                MarketDataCapacityEstimate = broker.MarketDataCapacityEstimate,
                PrecisionCapacityEstimate = broker.PrecisionCapacityEstimate,
                PrecisionSubscriptions = broker.PrecisionSubscriptions,
                PrecisionPendingSubscriptions = broker.PrecisionPendingSubscriptions,
                PrecisionSubscriptionDetails = broker.PrecisionSubscriptionDetails,
                RejectedPrecisionInstruments = broker.RejectedPrecisionInstruments
            };
            // Real-account writes are reported as enabled only when the broker has them enabled
            // and the coordinated snapshot matches the broker on connection time, host, port,
            // client id and the normalized account list. If any of these differ, for example after
            // a reconnect with another client id, the flag is forced off.
            var acceptedAccountAccess = broker.RealAccountApiWritesEnabled
                && coordinated.ConnectedAtUtc == broker.ConnectedAtUtc
                && coordinated.Host == broker.Host && coordinated.Port == broker.Port && coordinated.ClientId == broker.ClientId
                && BrokerAccountAccess.Accounts(coordinated.ManagedAccounts).SequenceEqual(BrokerAccountAccess.Accounts(broker.ManagedAccounts));
            return coordinated.RealAccountApiWritesEnabled == acceptedAccountAccess
                ? coordinated
                : coordinated with { RealAccountApiWritesEnabled = acceptedAccountAccess };
        }
    }

    public IAsyncEnumerable<BrokerSessionSnapshot> ReadSessionUpdatesAsync(CancellationToken cancellationToken = default) => _sessionUpdates.Reader.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Runs under the operations lock. Unless repairs are stopped, it first refreshes the pending
    /// Base100 and daily-bar operations. Results are ordered newest LastUpdatedUtc first, with ties
    /// ordered by operation name.
    /// </summary>
    public IReadOnlyList<BrokerOperationSnapshot> GetOperationsSnapshot()
    {
        lock (_operationsGate)
        {
            if (!_historicalRepairsStopped)
            {
                RefreshBase100PendingOperations();
                RefreshDailyBarPendingOperations();
            }
            return _operations.Values.OrderByDescending(operation => operation.LastUpdatedUtc).ThenBy(operation => operation.Operation).ToArray();
        }
    }

    public IAsyncEnumerable<BrokerOperationSnapshot> ReadOperationsAsync(CancellationToken cancellationToken = default)
        => _operationUpdates.Reader.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Only the Base100 backfill interval is taken from the normalized settings. For example, a
    /// value of 5 gives a 5-second interval.
    /// </summary>
    public void ApplyOperationSettings(BrokerOperationSettings settings)
    {
        var normalized = settings.Normalize();
        _base100BackfillCheckInterval = TimeSpan.FromSeconds(normalized.Base100BackfillQueueIntervalSeconds);
    }

    public Task ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default)
        => ConnectCoreAsync(options, drainHistory: true, cancellationToken);

    internal Task OpenStartupSessionAsync(BrokerSessionOptions options, CancellationToken cancellationToken)
        => ConnectCoreAsync(options, drainHistory: false, cancellationToken);

    /// <summary>
    /// The steps run in this order: connect, publish the broker snapshot, clear the repair stop
    /// state, start the pumps, then optionally drain both backfill queues. Resuming before the
    /// pumps start means the pumps begin with the repair stop flag already cleared.
    /// </summary>
    private async Task ConnectCoreAsync(BrokerSessionOptions options, bool drainHistory, CancellationToken cancellationToken)
    {
        await _sessionClient.ConnectAsync(options, cancellationToken);
        await HandleSessionSnapshotAsync(_sessionClient.Snapshot, cancellationToken);
        ResumeHistoricalRepairOperations();
        StartPumps();
        // The startup path returns here, so neither backfill queue is drained during startup.
        if (!drainHistory) return;
        await DrainBase100BackfillQueueAsync(cancellationToken);
        await DrainDailyBarBackfillQueueAsync(cancellationToken);
    }

    public async Task SetRealAccountApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // After the broker changes write access, its snapshot is handed to
        // HandleSessionSnapshotAsync, so the coordinated state follows the change.
        await _sessionClient.SetRealAccountApiWritesEnabledAsync(expectedConnection, expectedAccounts, enabled, cancellationToken);
        await HandleSessionSnapshotAsync(_sessionClient.Snapshot, cancellationToken);
    }

    public async Task SetApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _sessionClient.SetApiWritesEnabledAsync(expectedConnection, expectedAccounts, enabled, cancellationToken);
        await HandleSessionSnapshotAsync(_sessionClient.Snapshot, cancellationToken);
    }

    /// <summary>
    /// The session snapshot is always handled, using CancellationToken.None so that a cancelled
    /// caller still publishes the final state. Pumps and repair operations are stopped only if the
    /// client disconnect completed without throwing.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var drained = false;
        try
        {
            await _sessionClient.DisconnectAsync(cancellationToken);
            drained = true;
        }
        finally
        {
            try { await HandleSessionSnapshotAsync(_sessionClient.Snapshot, CancellationToken.None); }
            finally { if (drained) { await StopPumpsAsync(); StopHistoricalRepairOperations(); } }
        }
    }

    /// <summary>
    /// Each pending operation that belongs to a historical repair is rewritten as Cancelled with a
    /// completion time and a retention message, and its id is remembered for the next reconnect.
    /// </summary>
    private void StopHistoricalRepairOperations()
    {
        lock (_operationsGate)
        {
            _historicalRepairsStopped = true;
            var now = DateTimeOffset.UtcNow;
            foreach (var operation in _operations.Values.Where(o => _historicalRepairOperations.Contains(o.OperationId) && o.State == BrokerOperationState.Pending).ToArray())
            {
                _stoppedRepairOperations.Add(operation.OperationId);
                // allowReinsert is passed as true when storing these cancelled snapshots.
                StoreOperationSnapshot(operation with { State = BrokerOperationState.Cancelled, CompletedAtUtc = now, LastUpdatedUtc = now, Message = "Historical dispatcher stopped after disconnect. Queued requests are retained for reconnect." }, allowReinsert: true);
            }
        }
    }

    /// <summary>
    /// For each request still pending in either backfill queue, any cancelled snapshot left from
    /// the disconnect is removed. Cancelled snapshots for requests that are no longer queued stay
    /// in the table. Clearing the stop flag lets GetOperationsSnapshot refresh pending operations
    /// again.
    /// </summary>
    private void ResumeHistoricalRepairOperations()
    {
        lock (_operationsGate)
        {
            var pending = _runtimeCoordinator.Base100AnchorBackfillQueue.SnapshotPending().Select(r => r.RequestKey)
                .Concat(_runtimeCoordinator.DailyBarBackfillQueue.SnapshotPending().Select(r => r.RequestKey));
            foreach (var operationId in pending)
                if (_stoppedRepairOperations.Contains(operationId)) _operations.Remove(operationId);
            _stoppedRepairOperations.Clear();
            _historicalRepairsStopped = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The pumps are stopped and the client is disposed even when disconnecting throws.
        try { await DisconnectAsync(); }
        finally
        {
            try { await StopPumpsAsync(); }
            finally { await _sessionClient.DisposeAsync(); }
        }
    }

    public Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => _sessionClient.SearchAsync(query, cancellationToken);

    public Task<ResolvedInstrument> ResolveAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default)
        => _sessionClient.ResolveAsync(instrument, cancellationToken);

    public Task<IReadOnlyList<ResolvedInstrument>> FindFutureChainAsync(ResolvedInstrument seed, CancellationToken cancellationToken = default)
        => _sessionClient.FindFutureChainAsync(seed, cancellationToken);

    /// <summary>
    /// The instrument's runtime context, including history, is recorded before the broker
    /// subscription is requested, so a subscription failure happens after the context has been
    /// written.
    /// </summary>
    public async Task<BrokerSubscriptionResult> SubscribeAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default, BrokerSubscriptionRequest? request = null)
    {
        await RecordRuntimeContextAsync(instrument, includeHistory: true, cancellationToken: cancellationToken);
        return await _sessionClient.SubscribeAsync(instrument, cancellationToken, request);
    }

    public Task UnsubscribeAsync(string instrumentKey, CancellationToken cancellationToken = default)
        => _sessionClient.UnsubscribeAsync(instrumentKey, cancellationToken);

    public Task<HistoricalMarketDataBatch> BackfillHistoricalTicksAsync(ResolvedInstrument instrument, HistoricalTicksBackfillRequest request, CancellationToken token = default)
        => _sessionClient.BackfillHistoricalTicksAsync(instrument, request, token);

    public Task<BrokerFeedSubscriptionResult> SetTemporaryDepthAsync(string instrumentKey, bool enabled, CancellationToken cancellationToken = default)
        => _sessionClient.SetTemporaryDepthAsync(instrumentKey, enabled, cancellationToken);

}
