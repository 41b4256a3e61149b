/*
 * Keeps one account's portfolio capture in step with a broker client. Selecting an account
 * subscribes to the broker, and a background pump reads broker events. The pump journals each
 * event to the store under the connection recorded for its capture generation, and folds events
 * for the current generation into a projected snapshot. A one-second monitor resubscribes when the
 * broker session changes, invalidates the capture when the connection or account disappears, and
 * gives up on a load still incomplete after 30 seconds. Capture state is changed only while
 * holding _gate, and shutdown runs as either a drain or an abandonment, serialized by
 * _shutdownGate.
 */
using System.IO;
using DorneRa.Domain;
using DorneRa.Application.Abstractions;

namespace DorneRa.Application.Services;

public sealed class PortfolioService : IAsyncDisposable
{
    private IBrokerPortfolioClient source;
    private IPortfolioStore store;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serializes selection, pump event handling, connection checks and invalidations, so the
    /// capture fields change under one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancels only the pump's read loop. It is kept apart from the monitor's source so
    /// DisposeAsync can stop the monitor first while the pump keeps handling events during a drain.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationTokenSource _monitorLifetime = new();
    private readonly SemaphoreSlim _shutdownGate = new(1, 1);
    /// <summary>
    /// Nonzero once either shutdown path begins. After that, Start, selection and the connection
    /// check refuse work, and Snapshot reports Stale or Faulted.
    /// </summary>
    private int _stopping;
    private Exception? _shutdownError;
    /// <summary>
    /// Maps each (account, generation) capture to the connection string it started on, so late
    /// events from an earlier generation are still journaled against their own connection. Entries
    /// are added and never removed here.
    /// </summary>
    private readonly Dictionary<(string Account, string Generation), string> _captureConnections = [];
    private PortfolioSnapshot _snapshot = new();
    /// <summary>
    /// The last stored snapshot for the selected account and connection, loaded at subscribe time
    /// and consumed by the first move into Ready for reconciliation.
    /// </summary>
    private PortfolioSnapshot? _previous;
    private string _selected = "";
    /// <summary>
    /// Identity of the broker session the current capture started on, as built by Epoch. It is
    /// cleared when the connection check sees the session or account go away, which forces a
    /// resubscribe once a session is back.
    /// </summary>
    private string _epoch = "";
    private Task? _pump;
    private Task? _monitor;
    private int _disposed;
    /// <summary>
    /// Set when the pump fails, so the next selection starts a fresh pump.
    /// </summary>
    private bool _streamFailed;
    public PortfolioService(IBrokerPortfolioClient source, IPortfolioStore store,
                            TimeProvider? clock = null) {
        this.source = source;
        this.store = store;
        _clock = clock ?? TimeProvider.System;
    }
    public bool CaptureDrainCompleted { get; private set; }
    public Exception? ShutdownError => Volatile.Read(ref _shutdownError);
    /// <summary>
    /// While shutdown is under way, it reports the stored values as Stale, or as Faulted with the
    /// shutdown error. Otherwise a Loading or Ready projection is shown as Stale whenever the
    /// broker is not connected, and the stored snapshot itself is left unchanged.
    /// </summary>
    public PortfolioSnapshot Snapshot {
        get {
            var snapshot = Volatile.Read(ref _snapshot);
            if (Volatile.Read(ref _stopping) != 0)
                return snapshot with {
                    State = ShutdownError is null ?
                        PortfolioState.Stale :
                        PortfolioState.Faulted,
                    Message = ShutdownError is null ?
                        "Capture is stopping; recorded values are historical." :
                        "Capture shutdown failed: " + ShutdownError.Message
                };
            return snapshot.State is PortfolioState.Loading or
                    PortfolioState.Ready &&
                   source.Snapshot.State != BrokerConnectionState.Connected ?
                snapshot with {
                    State = PortfolioState.Stale,
                    Message = "IB connection unavailable. Displayed rows are last known values."
                } : snapshot;
        }
    }
    /// <summary>
    /// Parses the broker's comma-separated managed accounts. For example, " B, A,,A" trims to A and
    /// B, drops the empty entry and the duplicate, and sorts to ["A","B"].
    /// </summary>
    public IReadOnlyList<string> Accounts =>
        source.Snapshot.ManagedAccounts.Split(',',
                StringSplitOptions.TrimEntries |
                StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .Order()
            .ToArray();
    public IPortfolioStore Store => store;
    public string LastError { get; private set; } = "";
    /// <summary>
    /// Starts the pump and the monitor at most once each, so repeat calls leave running tasks in
    /// place. It throws once shutdown has started.
    /// </summary>
    public void Start() {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopping) != 0, this);
        _pump ??= PumpAsync();
        _monitor ??= MonitorAsync();
    }
    public Task SelectAsync(string account,
                            CancellationToken cancellationToken = default) =>
        SelectCoreAsync(account, owner: null, cancellationToken);

    public Task SelectOwnedAsync(string account, object owner,
                                 CancellationToken cancellationToken = default) =>
        SelectCoreAsync(account,
                        owner ?? throw new ArgumentNullException(nameof(owner)),
                        cancellationToken);

    /// <summary>
    /// Under _gate, it checks the account against the broker's list and restarts the pump if it
    /// failed or finished, then starts a new capture. The owner is recorded so a caller can use
    /// IsRequestOwnedBy to check whether the latest request is still its own.
    /// </summary>
    private async Task SelectCoreAsync(string account, object? owner,
                                       CancellationToken cancellationToken) {
        await _gate.WaitAsync(cancellationToken);
        try {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopping) != 0, this);
            if (!Accounts.Contains(account, StringComparer.Ordinal))
                throw new InvalidOperationException("Select an account reported by IB.");
            _selected = account;
            if (_streamFailed || (_pump?.IsCompleted ?? false)) {
                _streamFailed = false;
                _pump = PumpAsync();
            }
            await SubscribeCoreAsync(cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Re-runs selection for the current account. With nothing selected, the empty string is never
    /// in Accounts, so this throws.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default) =>
        await SelectAsync(_selected, cancellationToken);
    /// <summary>
    /// Incremented on every subscribe, including resubscribes from the pump and the monitor. Those
    /// pass no owner and so clear requestOwner.
    /// </summary>
    long requestRevision;
    object? requestOwner;
    public long RequestRevision => Interlocked.Read(ref requestRevision);
    public bool IsRequestOwnedBy(object owner) =>
        Volatile.Read(ref requestOwner) == owner;

    /// <summary>
    /// The caller must hold _gate. It starts a new capture generation in Loading state and records
    /// its connection so the pump can match its events. It then unsubscribes, loads the previous
    /// stored snapshot, journals SnapshotStarted and subscribes. Any failure is journaled as an
    /// Error invalidation of the new generation and rethrown.
    /// </summary>
    private async Task SubscribeCoreAsync(CancellationToken token,
                                          object? owner = null) {
        var broker = source.Snapshot;
        if (broker.State != BrokerConnectionState.Connected)
            throw new InvalidOperationException("IB is not connected.");
        Volatile.Write(ref requestOwner, owner);
        Interlocked.Increment(ref requestRevision);
        // For example, host "h", port 7497 and client 3 give "h:7497/client:3".
        var connection = $"{broker.Host}:{broker.Port}/client:{broker.ClientId}";
        _epoch = Epoch(broker);
        _snapshot = new PortfolioSnapshot {
            Account = _selected,
            Generation = Guid.NewGuid().ToString("N"),
            Connection = connection,
            State = PortfolioState.Loading,
            StartedAtUtc = _clock.GetUtcNow(),
            Message = "Requesting complete account and position snapshots."
        };
        _captureConnections[(_snapshot.Account, _snapshot.Generation)] = connection;
        try {
            // Ends the prior subscription before the new generation is requested.
            await source.UnsubscribePortfolioAsync(token);
            _previous = await store.LoadSnapshotAsync(_selected, connection, token);
            await store.AppendAsync(new PortfolioEvent {
                Account = _selected,
                Generation = _snapshot.Generation,
                Connection = connection,
                Kind = PortfolioEventKind.SnapshotStarted,
                ReceivedAtUtc = _clock.GetUtcNow()
            }, token);
            await source.SubscribePortfolioAsync(_selected, _snapshot.Generation,
                                                 token);
            LastError = "";
        }
        catch (Exception failure) {
            await InvalidateCoreAsync(PortfolioEventKind.Error, failure.Message,
                                      CancellationToken.None);
            throw;
        }
    }
    /// <summary>
    /// Reads broker events until _lifetime is cancelled, handling each one under _gate so it never
    /// interleaves with a subscribe or an invalidation.
    /// </summary>
    private async Task PumpAsync() {
        try {
            await foreach (var item in source.ReadPortfolioEventsAsync(
                                             _lifetime.Token)) {
                await _gate.WaitAsync(_lifetime.Token);
                try {
                    // An event with an unknown generation is an error when the source supports
                    // draining, and is skipped otherwise.
                    if (_captureConnections.TryGetValue((item.Account, item.Generation),
                                                        out var captureConnection))
                        await store.AppendAsync(item with { Connection = captureConnection },
                                                _lifetime.Token);
                    else if (source.SupportsPortfolioDrain)
                        throw new InvalidDataException(
                            "Portfolio callback has no known capture generation.");
                    else continue;
                    // Events from older generations are journaled but leave the current projection
                    // alone.
                    if (item.Account != _snapshot.Account ||
                        item.Generation != _snapshot.Generation)
                        continue;
                    // A connection change on the current capture triggers a resubscribe, unless
                    // shutdown has begun or the broker is not connected yet; the connection check
                    // then resubscribes once the new session is up.
                    if (item.Kind == PortfolioEventKind.ConnectionRestored) {
                        if (Volatile.Read(ref _stopping) == 0 &&
                            source.Snapshot.State == BrokerConnectionState.Connected)
                            await SubscribeCoreAsync(_lifetime.Token);
                        continue;
                    }
                    var before = _snapshot;
                    var after = PortfolioProjection.Apply(before, item);
                    // Each Ready projection is saved. On the first move into Ready that has a
                    // previous snapshot, a reconciliation report is appended to the message and
                    // journaled. Clearing _previous afterwards makes this happen once per capture.
                    if (after.State == PortfolioState.Ready) {
                        await store.SaveSnapshotAsync(after, _lifetime.Token);
                        if (before.State != PortfolioState.Ready &&
                            _previous is { } previous) {
                            var report = Reconcile(previous, after);
                            after = after with { Message = after.Message + " " + report };
                            await store.AppendAsync(new PortfolioEvent {
                                Account = after.Account, Connection = after.Connection,
                                Generation = after.Generation,
                                Kind = PortfolioEventKind.Reconciliation,
                                ReceivedAtUtc = _clock.GetUtcNow(), Message = report
                            }, _lifetime.Token);
                            _previous = null;
                        }
                    }
                    // Published with a volatile write so Snapshot readers outside the gate see the
                    // new value.
                    Volatile.Write(ref _snapshot, after);
                }
                finally { _gate.Release(); }
            }
        } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
        } catch (Exception failure) {
            // Waits for the gate with no token, since _lifetime may already be cancelled. It marks
            // the stream failed, records the error, faults the snapshot, then journals an Error
            // and unsubscribes. Secondary failures are swallowed so the recorded fault stays in
            // place.
            await _gate.WaitAsync();
            try {
                _streamFailed = true;
                LastError = failure.Message;
                Volatile.Write(ref _snapshot, Snapshot with {
                    State = PortfolioState.Faulted,
                    Message = "Portfolio journal/stream failed: " + failure.Message
                });
                try { await InvalidateCoreAsync(PortfolioEventKind.Error,
                    "Portfolio journal/stream failed: " + failure.Message,
                    CancellationToken.None); } catch { }
                try { await source.UnsubscribePortfolioAsync(); }
                catch { }
            }
            finally { _gate.Release(); }
        }
    }
    /// <summary>
    /// Compares quantities by StableKey and counts a key missing on one side as 0. For example, old
    /// X=10 and new X=7 plus new Y=5 give "X: 10 → 7; Y: 5" with Y shown as "0 → 5". ToDictionary
    /// throws if two positions share a key.
    /// </summary>
    private static string Reconcile(PortfolioSnapshot previous,
                                    PortfolioSnapshot current) {
        var old = previous.Positions.ToDictionary(position => position.Instrument.StableKey);
        var next = current.Positions.ToDictionary(position => position.Instrument.StableKey);
        var changes = old.Keys.Union(next.Keys)
            .Where(key => old.GetValueOrDefault(key)?.Quantity !=
                          next.GetValueOrDefault(key)?.Quantity)
            .Select(key => $"{key}: {old.GetValueOrDefault(key)?.Quantity ?? 0} → {next.GetValueOrDefault(key)?.Quantity ?? 0}")
            .ToArray();
        return changes.Length == 0 ?
            "Reconciled: position quantities match the last recorded snapshot." :
            "Reconciled quantity changes: " + string.Join("; ", changes);
    }
    /// <summary>
    /// Ticks once a second until _monitorLifetime is cancelled. Only that cancellation is
    /// swallowed.
    /// </summary>
    private async Task MonitorAsync() {
        try {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_monitorLifetime.Token))
                await CheckConnectionAsync(_monitorLifetime.Token);
        } catch (OperationCanceledException) when (_monitorLifetime.IsCancellationRequested) { }
    }
    /// <summary>
    /// Skips the check while stopping, when nothing is selected, when the pump has faulted, or
    /// while LastError is set. Only a successful subscribe clears LastError.
    /// </summary>
    public async Task CheckConnectionAsync(CancellationToken cancellationToken = default) {
        await _gate.WaitAsync(cancellationToken);
        try {
            if (Volatile.Read(ref _stopping) != 0 || _selected.Length == 0 ||
                _pump?.IsFaulted == true || LastError.Length > 0) return;
            var session = source.Snapshot;
            // Only a Loading or Ready projection is invalidated. Clearing the epoch makes the
            // returning session trigger a resubscribe.
            if (session.State != BrokerConnectionState.Connected ||
                !Accounts.Contains(_selected)) {
                if (_snapshot.State is PortfolioState.Loading or PortfolioState.Ready)
                    await InvalidateCoreAsync(PortfolioEventKind.Invalidated,
                        "IB connection/account unavailable. Displayed rows are last known values.",
                        cancellationToken);
                _epoch = "";
                return;
            }
            // A reconnect to the same host, port and client still changes ConnectedAtUtc, so the
            // epoch differs and a fresh capture starts.
            if (_epoch != Epoch(session)) {
                await SubscribeCoreAsync(cancellationToken);
                return;
            }
            // A load started at 10:00:00 and checked at 10:00:31 has run 31 s, more than 30 s, so
            // it gets an Error and an unsubscribe. At exactly 30 s the load is left alone.
            if (_snapshot.State == PortfolioState.Loading &&
                _clock.GetUtcNow() - _snapshot.StartedAtUtc > TimeSpan.FromSeconds(30)) {
                await InvalidateCoreAsync(PortfolioEventKind.Error,
                    "Snapshot incomplete after 30 seconds. Refresh to retry; no empty portfolio is inferred.",
                    cancellationToken);
                await source.UnsubscribePortfolioAsync(cancellationToken);
            }
        } catch (Exception failure) when (failure is not OperationCanceledException) {
            LastError = failure.Message;
            _snapshot = _snapshot with { State = PortfolioState.Faulted, Message = failure.Message };
        } finally { _gate.Release(); }
    }
    /// <summary>
    /// Applies an event of the given kind to the current snapshot, then journals it. The projection
    /// changes before the append, so a failed append still leaves the in-memory snapshot
    /// invalidated.
    /// </summary>
    private async Task InvalidateCoreAsync(PortfolioEventKind kind, string message,
                                           CancellationToken token) {
        var invalidation = new PortfolioEvent {
            Account = _snapshot.Account,
            Connection = _snapshot.Connection,
            Generation = _snapshot.Generation,
            Kind = kind,
            Message = message,
            ReceivedAtUtc = _clock.GetUtcNow()
        };
        _snapshot = PortfolioProjection.Apply(_snapshot, invalidation);
        await store.AppendAsync(invalidation, token);
    }
    /// <summary>
    /// Includes ConnectedAtUtc in round-trip format, so a reconnect to the same endpoint yields a
    /// different epoch.
    /// </summary>
    static string Epoch(BrokerSessionSnapshot session) =>
        $"{session.Host}:{session.Port}:{session.ClientId}:{session.ConnectedAtUtc:O}";

    public bool CaptureAbandoned { get; private set; }
    readonly object recoverySync = new();
    Task? recoveryTask;
    int recoveryRequested;
    /// <summary>
    /// Marks recovery as requested, which makes DisposeAsync refuse to run. Repeat calls join a
    /// running or finished attempt unless it faulted, in which case a new one starts. Each caller
    /// waits at most 10 seconds, and timing out does not cancel the attempt.
    /// </summary>
    public Task AbandonCaptureAsync(CancellationToken token = default) {
        Volatile.Write(ref recoveryRequested, 1);
        lock (recoverySync)
            recoveryTask = recoveryTask is not null && !recoveryTask.IsFaulted ?
                recoveryTask : AbandonCaptureCoreAsync();
        return recoveryTask.WaitAsync(
            TimeSpan.FromSeconds(10), token);
    }
    /// <summary>
    /// Stops without draining. It sets stopping, keeps an existing ShutdownError or records an
    /// incomplete-prefix one, cancels both loops, unsubscribes and waits for both tasks. It then
    /// unsubscribes again while holding the gate. A failure replaces ShutdownError and is rethrown.
    /// </summary>
    async Task AbandonCaptureCoreAsync() {
        await _shutdownGate.WaitAsync();
        try {
            if (Volatile.Read(ref _disposed) != 0) return;
            Volatile.Write(ref _stopping, 1);
            CaptureDrainCompleted = false;
            Volatile.Write(ref _shutdownError, ShutdownError ??
                new IOException("Capture stopped with an incomplete recorded prefix."));
            await Task.WhenAll(_monitorLifetime.CancelAsync(), _lifetime.CancelAsync());
            await source.UnsubscribePortfolioAsync();
            await Task.WhenAll(_monitor ?? Task.CompletedTask,
                               _pump ?? Task.CompletedTask);
            await _gate.WaitAsync();
            try { await source.UnsubscribePortfolioAsync(); }
            finally { _gate.Release(); }
            CaptureAbandoned = true;
            Volatile.Write(ref _disposed, 1);
            _monitorLifetime.Dispose(); _lifetime.Dispose();
        } catch (Exception failure) {
            Volatile.Write(ref _shutdownError, failure);
            throw;
        } finally { _shutdownGate.Release(); }
    }
    /// <summary>
    /// Drains and stops, and refuses once abandonment was requested. The monitor stops first, while
    /// _lifetime stays live so the pump keeps journaling during a drain. Any failure clears
    /// CaptureDrainCompleted, records ShutdownError and rethrows. _disposed stays unset then, so
    /// disposal can be retried.
    /// </summary>
    public async ValueTask DisposeAsync() {
        await _shutdownGate.WaitAsync();
        try {
            if (Volatile.Read(ref _disposed) != 0) return;
            if (Volatile.Read(ref recoveryRequested) != 0)
                throw new IOException(
                    "Incomplete capture recovery was requested; retry that recovery " +
                    "to finish stopping the reader.");
            Volatile.Write(ref _stopping, 1);
            await _monitorLifetime.CancelAsync();
            await source.UnsubscribePortfolioAsync()
                .WaitAsync(TimeSpan.FromSeconds(10));
            if (_monitor is not null)
                await _monitor.WaitAsync(TimeSpan.FromSeconds(10));
            if (source.SupportsPortfolioDrain) {
                // Taking and at once releasing the gate only confirms that no pump step holds it
                // for more than 10 seconds.
                if (!await _gate.WaitAsync(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException(
                        "Business capture processing did not finish before shutdown.");
                _gate.Release();
                await source.StopAndDrainPortfolioAsync();
                if (LastError.Length > 0)
                    throw new IOException(
                        "Portfolio capture failed before shutdown: " + LastError);
                await _gate.WaitAsync();
                try {
                    // An empty generation means no capture was ever started, so there is nothing
                    // to invalidate.
                    if (_snapshot.Generation.Length > 0)
                        await InvalidateCoreAsync(PortfolioEventKind.Invalidated,
                            "Portfolio capture stopped after draining accepted events.",
                            CancellationToken.None);
                }
                finally { _gate.Release(); }
                CaptureDrainCompleted = true;
            }
            // The pump is cancelled only after draining, so it can journal everything the source
            // delivered.
            await _lifetime.CancelAsync();
            if (_pump is not null)
                await _pump.WaitAsync(TimeSpan.FromSeconds(10));
            Volatile.Write(ref _shutdownError, null);
            Volatile.Write(ref _disposed, 1);
            _monitorLifetime.Dispose(); _lifetime.Dispose();
        } catch (Exception failure) {
            CaptureDrainCompleted = false;
            Volatile.Write(ref _shutdownError, failure);
            throw;
        } finally { _shutdownGate.Release(); }
    }
}
