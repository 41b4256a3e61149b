/*
 * Holds one EClientSocket connection to TWS at a time. ConnectAsync opens the socket on a pool
 * thread and starts an EReader plus a background Pump thread. It then waits until TWS has sent
 * both the managed accounts and the next valid order id. Each connection gets a new GUID epoch,
 * which events and subscriptions carry so that work from an older connection can be recognised.
 * Callbacks publish into unbounded channels or complete the PendingRequests that RequestAsync
 * registers under ids from one shared counter. connectionClosed fails the attempt and every
 * pending request, marks account streams stale after an unexpected loss and reports the close.
 * Pump then completes Done, which connecting and disconnecting callers await.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using IBApi;
using DorneRa.Domain;
using DorneRa.Streaming;

namespace DorneRa.IB.Transport.Official;

/// <summary>
/// The official API transport: one EClientSocket at a time, its EReader drained on a dedicated
/// thread, and every EWrapper callback turned into a transport event or the completion of a
/// pending request. Callbacks run on the reader thread in server order; nothing here blocks it.
/// </summary>
public sealed partial class OfficialIbTransport : IOfficialIbTransport, EWrapper, IMarketCaptureHealthProvider
{
    /// <summary>
    /// Bounds only the wait for accounts and the next order id after the socket opens, not eConnect
    /// itself.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Applied to each RequestAsync call separately.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    // Request and ticker ids start far above order ids, so an error's id names one of them only.
    private const int FirstRequestId = 10_000_000;

    /// <summary>
    /// Guards the swap of _connection and the write-access flags against concurrent ConnectAsync
    /// and SetApiWritesEnabledAsync calls.
    /// </summary>
    private readonly object _gate = new();
    private readonly Channel<OfficialIbSessionEvent> _sessionEvents = Channel.CreateUnbounded<OfficialIbSessionEvent>();
    private readonly Channel<IBrokerDiagnosticsEvent> _diagnostics = Channel.CreateUnbounded<IBrokerDiagnosticsEvent>();
    /// <summary>
    /// An entry leaves on whichever comes first: completion, an error on its id, connection close,
    /// or the finally in RequestAsync.
    /// </summary>
    private readonly ConcurrentDictionary<int, PendingRequest> _requests = new();
    private Connection? _connection;
    private ConnectAttempt? _attempt;
    private string _epoch = string.Empty;
    private string _managedAccounts = string.Empty;
    /// <summary>
    /// NextRequestId increments before returning, so the first id handed out is 10,000,001.
    /// </summary>
    private int _nextRequestId = FirstRequestId;

    public string ConnectionEpoch => Volatile.Read(ref _epoch);
    /// <summary>
    /// Requires both the local Closed flag to be unset and the socket to report itself connected.
    /// </summary>
    public bool IsConnected => _connection is { Closed: false } connection && connection.Client.IsConnected();
    public int? ServerVersion { get; private set; }
    public string ServerTime { get; private set; } = string.Empty;
    public bool RealAccountApiWritesEnabled { get; private set; }
    public bool DemoAccountApiWritesDisabled { get; private set; }
    public ApiWriteAccessCheck ApiWriteAccessCheck { get; private set; }
    public string ApiWriteAccessMessage { get; private set; } = string.Empty;
    // Market callbacks queue without bound, so capture is never paused by this transport.
    public CapturePauseInfo? CapturePause => null;

    public async Task<OfficialIbSessionEvent> ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken)
    {
        Connection? previous;
        lock (_gate)
        {
            previous = _connection;
            if (previous is { Closed: false })
                throw new OfficialIbConnectionException(OfficialIbConnectionFailureReason.AlreadyConnected,
                    $"Already connected to TWS as client {previous.ClientId}.");
        }
        // The previous reader thread must have delivered its connectionClosed first.
        if (previous is not null) await previous.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The same signal is given to the client and to the reader, so Pump wakes when the reader
        // has queued messages.
        var signal = new EReaderMonitorSignal();
        var client = new EClientSocket(this, signal);
        var attempt = new ConnectAttempt(options.ClientId);
        // Published before eConnect so managedAccounts, nextValidId and error can report to this
        // attempt.
        Volatile.Write(ref _attempt, attempt);
        try
        {
            // eConnect blocks, so it runs on a pool thread; the token only stops it from starting.
            await Task.Run(() => client.eConnect(options.Host, options.Port, options.ClientId), cancellationToken).ConfigureAwait(false);
            if (!client.IsConnected())
                throw attempt.Completion.Task.Exception?.InnerException
                    ?? new IOException($"Couldn't connect to TWS on {options.Host}:{options.Port}.");
        }
        catch
        {
            // Clears the attempt so later connection-level errors become diagnostics instead of
            // failing a finished attempt.
            Volatile.Write(ref _attempt, null);
            throw;
        }

        var connection = new Connection(client, signal, Guid.NewGuid().ToString("N"),
            $"{options.Host}:{options.Port}/client:{options.ClientId}", options.ClientId);
        lock (_gate)
        {
            _connection = connection;
            Volatile.Write(ref _epoch, connection.Epoch);
            // Reset before the reader starts, so the accounts kept are those announced on this
            // connection.
            _managedAccounts = string.Empty;
            ServerVersion = client.ServerVersion;
            ServerTime = client.ServerTime;
            // Every new connection starts with real-account writes off and the access check not
            // done, whatever the previous one allowed.
            RealAccountApiWritesEnabled = false;
            DemoAccountApiWritesDisabled = false;
            ApiWriteAccessCheck = ApiWriteAccessCheck.NotChecked;
            ApiWriteAccessMessage = string.Empty;
        }
        var reader = new EReader(client, signal);
        reader.Start();
        // Background, so a pump still running doesn't keep the process alive.
        new Thread(() => Pump(connection, reader)) { IsBackground = true, Name = "Official IB callbacks" }.Start();

        try
        {
            await attempt.Completion.Task.WaitAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Marking the close as local and waiting for Done means a failed attempt is never
            // reported as a lost session, and the next ConnectAsync meets a fully closed
            // connection.
            connection.LocalDisconnect = true;
            client.eDisconnect();
            await connection.Done.Task.ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Cleared in both outcomes; after this, connection-level errors no longer fail an
            // attempt.
            Volatile.Write(ref _attempt, null);
        }

        // Market data type 3 requests delayed data, 1 live data.
        client.reqMarketDataType(options.UseDelayedData ? 3 : 1);
        // Not awaited; the connection's Cadence token, cancelled in connectionClosed, is what it
        // receives.
        _ = RunCadenceAsync(connection);
        // Runs after the new epoch is set, so a subscription from the previous connection now
        // differs and gets ConnectionRestored.
        RestorePortfolioAfterReconnect();
        return new OfficialIbSessionEvent
        {
            ConnectionEpoch = connection.Epoch,
            ServerVersion = client.ServerVersion,
            ServerTime = client.ServerTime,
            ManagedAccounts = _managedAccounts,
            NextValidOrderId = attempt.NextValidOrderId,
            StatusMessage = "Connected."
        };
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // On an already closed connection Done is set, so the await returns at once.
        var connection = _connection;
        if (connection is null) return;
        connection.LocalDisconnect = true;
        connection.Client.eDisconnect();
        await connection.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnecting first lets the final close event reach the session channel before the
        // channels are completed.
        await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        _sessionEvents.Writer.TryComplete();
        _diagnostics.Writer.TryComplete();
        _market.TryComplete();
        _tradingEvents.Writer.TryComplete();
        _portfolioEvents.Writer.TryComplete();
    }

    public IAsyncEnumerable<OfficialIbSessionEvent> ReadSessionEventsAsync(CancellationToken cancellationToken)
        => _sessionEvents.Reader.ReadAllAsync(cancellationToken);

    public IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(CancellationToken cancellationToken)
        => _diagnostics.Reader.ReadAllAsync(cancellationToken);

    public Task SetApiWritesEnabledAsync(string connectionEpoch, string expectedAccounts, bool enabled, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The epoch check, the account comparison and the flag writes happen under one lock, so a
        // reconnect can't slip between them.
        lock (_gate)
        {
            if (_connection is not { Closed: false } || connectionEpoch != _epoch)
                throw new InvalidOperationException("The IB connection changed; review the accounts again.");
            // The lists are compared element by element in order, so any change in the managed
            // accounts rejects the call.
            if (!BrokerAccountAccess.Accounts(expectedAccounts).SequenceEqual(BrokerAccountAccess.Accounts(_managedAccounts)))
                throw new InvalidOperationException("The managed accounts changed; review them again.");
            switch (BrokerAccountAccess.Classify(_managedAccounts))
            {
                case BrokerAccountKind.Real:
                    RealAccountApiWritesEnabled = enabled;
                    // For a real account, enabling confirms the access check and disabling resets
                    // it; the demo branch leaves the check as it was.
                    ApiWriteAccessCheck = enabled ? ApiWriteAccessCheck.Confirmed : ApiWriteAccessCheck.NotChecked;
                    ApiWriteAccessMessage = enabled
                        ? "API orders enabled for the real account on this connection."
                        : "API orders disabled for the real account.";
                    break;
                case BrokerAccountKind.Demo:
                    DemoAccountApiWritesDisabled = !enabled;
                    ApiWriteAccessMessage = enabled
                        ? "API orders enabled for the paper account."
                        : "API orders disabled for the paper account.";
                    break;
                default:
                    throw new InvalidOperationException("API orders can be switched only for demo or real accounts, not a mixed or unknown list.");
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports the single market queue as a one-element list.
    /// </summary>
    public IReadOnlyList<MarketCaptureQueueSnapshot> GetMarketCaptureHealth() => [_market.Snapshot()];

    /// <summary>
    /// Drains the reader on its own thread until the connection's connectionClosed has been
    /// dispatched, so every message queued before the close is delivered first.
    /// </summary>
    private static void Pump(Connection connection, EReader reader)
    {
        // The scope lasts for the thread's whole life and is disposed when Pump returns.
        using var culture = new OfficialIbMessageDecodingCultureScope();
        try
        {
            // connectionClosed sets Closed while processMsgs dispatches on this thread, so the
            // loop ends after the batch that held the close.
            while (!connection.Closed)
            {
                connection.Signal.waitForSignal();
                reader.processMsgs();
            }
        }
        finally
        {
            // In finally so Done completes even when processMsgs throws; otherwise awaits on Done
            // in ConnectAsync and DisconnectAsync would never end.
            connection.Done.TrySetResult();
        }
    }

    private Connection RequireConnection()
    {
        var connection = _connection;
        // Rejects a connection whose close callback hasn't run yet but whose socket is already
        // down.
        if (connection is not { Closed: false } || !connection.Client.IsConnected())
            throw new InvalidOperationException("Not connected to TWS.");
        return connection;
    }

    /// <summary>
    /// Atomic, because callers and the reader thread (updatePortfolio) both take ids.
    /// </summary>
    private int NextRequestId() => Interlocked.Increment(ref _nextRequestId);

    /// <summary>
    /// Sends one request under a fresh id and waits for its callbacks to complete it; an error on
    /// that id fails it with <see cref="OfficialIbRequestException"/>.
    /// </summary>
    private async Task<IReadOnlyList<object>> RequestAsync(
        Action<EClientSocket, int> send,
        CancellationToken cancellationToken,
        Action<EClientSocket, int>? cancel = null)
    {
        var connection = RequireConnection();
        var requestId = NextRequestId();
        var pending = new PendingRequest();
        // Registered before sending, so a reply that arrives at once still finds its request.
        _requests[requestId] = pending;
        try
        {
            send(connection.Client, requestId);
            return await pending.Completion.Task.WaitAsync(RequestTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch when (!pending.Completion.Task.IsCompleted && cancel is not null && connection.Client.IsConnected())
        {
            cancel(connection.Client, requestId);
            throw;
        }
        finally
        {
            // After removal, AddResult and CompleteRequest ignore late callbacks for this id.
            _requests.TryRemove(requestId, out _);
        }
    }

    private void AddResult(int requestId, object item)
    {
        if (_requests.TryGetValue(requestId, out var pending))
            lock (pending.Items) pending.Items.Add(item);
    }

    private void CompleteRequest(int requestId)
    {
        if (_requests.TryRemove(requestId, out var pending))
            lock (pending.Items) pending.Completion.TrySetResult(pending.Items.ToArray());
    }

    private void PublishSession(OfficialIbSessionEvent item) => _sessionEvents.Writer.TryWrite(item);

    private void PublishDiagnostic(IBrokerDiagnosticsEvent item) => _diagnostics.Writer.TryWrite(item);

    // ---- EWrapper: session ----

    public void connectAck() { }

    public void managedAccounts(string accountsList)
    {
        _managedAccounts = accountsList.Trim();
        Volatile.Read(ref _attempt)?.AccountsReceived();
        if (_connection is { } connection)
            PublishSession(new OfficialIbSessionEvent { ConnectionEpoch = connection.Epoch, ManagedAccounts = _managedAccounts });
    }

    public void nextValidId(int orderId)
    {
        lock (_gate)
            _nextOrderId = _attempt is not null ? orderId : Math.Max(_nextOrderId, orderId);
        Volatile.Read(ref _attempt)?.NextIdReceived(orderId);
        if (_connection is { } connection)
            PublishSession(new OfficialIbSessionEvent { ConnectionEpoch = connection.Epoch, NextValidOrderId = orderId });
    }

    public void currentTime(long time)
    {
        // Unix seconds to a UTC string; e.g. 0 gives "19700101 00:00:00 UTC".
        var serverTime = DateTimeOffset.FromUnixTimeSeconds(time).ToString("yyyyMMdd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
        ServerTime = serverTime;
        if (_connection is { } connection)
            PublishSession(new OfficialIbSessionEvent { ConnectionEpoch = connection.Epoch, ServerTime = serverTime, IsServerTimeResponse = true });
    }

    public void connectionClosed()
    {
        var connection = _connection;
        // Closed makes a repeated close callback a no-op, so requests fail and events publish once
        // per connection.
        if (connection is null || connection.Closed) return;
        connection.Closed = true;
        connection.Cadence.Cancel();
        var closed = new IOException("The TWS connection closed.");
        Volatile.Read(ref _attempt)?.Fail(closed);
        // TryRemove on each key lets a request completed at the same moment keep its result
        // instead of being failed too.
        foreach (var requestId in _requests.Keys)
            if (_requests.TryRemove(requestId, out var pending)) pending.Completion.TrySetException(closed);
        FailMarketRules(closed);
        // A connection refused during its own connect attempt never was a session to lose.
        var local = connection.LocalDisconnect || Volatile.Read(ref _attempt) is not null;
        if (!local) InvalidateAccountStreams("IB connection lost; the snapshot is stale until the session reconnects.");
        PublishSession(new OfficialIbSessionEvent
        {
            ConnectionEpoch = connection.Epoch,
            ConnectionClosed = true,
            IsLocalDisconnect = local,
            StatusMessage = local ? "Disconnected." : "Connection lost."
        });
    }

    public void error(Exception e)
        => PublishDiagnostic(new IBrokerDiagnosticsEvent
        {
            Severity = BrokerDiagnosticSeverity.Error,
            Kind = BrokerDiagnosticKind.Decode,
            Source = "official-api",
            Message = e.Message
        });

    /// <summary>
    /// An error completes whatever waits on its id: the connect attempt, a pending request, a
    /// depth book (317 restarts it). Anything else becomes a diagnostic carrying the id and code.
    /// </summary>
    public void error(int id, int errorCode, string errorMsg)
    {
        // Farm status (21xx), delayed-data notices and the cancel confirmation (202) are notices.
        var informational = errorCode is >= 2100 and < 2200 or 10167 or 202;
        // A negative id is connection-level; during an attempt it fails the attempt and goes no
        // further.
        if (id < 0 && !informational && Volatile.Read(ref _attempt) is { } attempt)
        {
            attempt.Fail(errorCode == BrokerClientIdInUseException.ErrorCode
                ? new BrokerClientIdInUseException(attempt.ClientId, errorMsg)
                : new IOException($"TWS refused the connection ({errorCode}): {errorMsg}"));
            return;
        }
        // Notices never fail a request, so a 202 that follows a cancel doesn't turn into an
        // exception.
        if (!informational && _requests.TryRemove(id, out var pending))
        {
            pending.Completion.TrySetException(new OfficialIbRequestException(errorMsg, id, errorCode));
            return;
        }
        // Code 317 on a depth feed restarts that book downstream instead of reporting an error.
        if (errorCode == 317 && _marketFeeds.TryGetValue(id, out var feed) && feed == MarketFeed.Depth)
        {
            PublishMarket(new OfficialIbDepthResetTick(id, DateTimeOffset.UtcNow));
            return;
        }
        // Negative ids become session diagnostics without a RequestId; other ids are classed as
        // market data or as requests.
        PublishDiagnostic(new IBrokerDiagnosticsEvent
        {
            Severity = informational ? BrokerDiagnosticSeverity.Info : BrokerDiagnosticSeverity.Error,
            Kind = id < 0 ? BrokerDiagnosticKind.Session
                : _marketFeeds.ContainsKey(id) ? BrokerDiagnosticKind.MarketData : BrokerDiagnosticKind.Request,
            Source = "tws",
            Message = errorMsg,
            RequestId = id < 0 ? null : id,
            ErrorCode = errorCode
        });
    }

    private sealed class Connection(EClientSocket client, EReaderSignal signal, string epoch, string key, int clientId)
    {
        public EClientSocket Client { get; } = client;
        public EReaderSignal Signal { get; } = signal;
        public string Epoch { get; } = epoch;
        /// <summary>The connection's identity key, "host:port/client:id".</summary>
        public string Key { get; } = key;
        public int ClientId { get; } = clientId;
        /// <summary>
        /// Volatile because the reader thread writes these while caller threads read them.
        /// </summary>
        public volatile bool Closed;
        public volatile bool LocalDisconnect;
        public CancellationTokenSource Cadence { get; } = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting callers from running on the pump thread
        /// when Pump sets Done.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Completes once TWS has announced both the managed accounts and the next order id.</summary>
    private sealed class ConnectAttempt(int clientId)
    {
        /// <summary>
        /// The two announcements may arrive in either order; whichever comes second completes the
        /// attempt.
        /// </summary>
        private bool _accountsReceived;
        public int ClientId { get; } = clientId;
        public int? NextValidOrderId { get; private set; }
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void AccountsReceived()
        {
            _accountsReceived = true;
            if (NextValidOrderId is not null) Completion.TrySetResult();
        }

        public void NextIdReceived(int orderId)
        {
            NextValidOrderId = orderId;
            if (_accountsReceived) Completion.TrySetResult();
        }

        public void Fail(Exception exception) => Completion.TrySetException(exception);
    }

    private sealed class PendingRequest
    {
        /// <summary>
        /// Locked by AddResult and CompleteRequest, which run on different threads.
        /// </summary>
        public List<object> Items { get; } = [];
        public TaskCompletionSource<IReadOnlyList<object>> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
