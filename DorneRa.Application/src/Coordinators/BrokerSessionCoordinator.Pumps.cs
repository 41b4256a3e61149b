using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// The pumps that carry the broker's streams into runtime state, observers and the archive, the
/// session snapshot handling, the historical repair queues with their operation snapshots, and the
/// helpers the other parts share.
/// </summary>
public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
    private const string Base100Operation = "base100-backfill";
    private const string DailyBarOperation = "daily-bar-backfill";

    /// <summary>
    /// Pumps run from connect until a clean disconnect; a second start while they run does
    /// nothing. An ordered client delivers every market payload through one stream, so the four
    /// typed pumps are used only without one.
    /// </summary>
    private void StartPumps()
    {
        if (_pumpCancellation is not null) return;
        _pumpCancellation = new CancellationTokenSource();
        var token = _pumpCancellation.Token;
        if (_sessionClient is IOrderedBrokerMarketClient ordered)
        {
            _orderedMarketPump = PumpAsync(ordered.ReadMarketEventsAsync(token), HandleMarketMessageAsync, "market", token);
        }
        else
        {
            _quotePump = PumpAsync(_sessionClient.ReadQuoteTicksAsync(token), (quote, t) => IngestQuoteAsync(quote, t), "quote", token);
            _barPump = PumpAsync(_sessionClient.ReadRealtimeBarsAsync(token), (bar, t) => HandleRealtimeBarAsync(bar, null, t), "bars", token);
            _tapePump = PumpAsync(_sessionClient.ReadTradePrintsAsync(token), (trade, t) => HandleTradeAsync(trade, null, t), "tape", token);
            _depthPump = PumpAsync(_sessionClient.ReadMarketDepthAsync(token), (depth, t) => HandleDepthAsync(depth, null, t), "depth", token);
        }
        _diagnosticPump = PumpAsync(_sessionClient.ReadDiagnosticsAsync(token), HandleDiagnosticAsync, "diagnostics", token);
        // Updates queued before the pumps start are older than the snapshot that connect applied, so
        // each update applies the session's current snapshot and a replayed Connecting cannot follow it.
        _sessionPump = PumpAsync(_sessionClient.ReadSessionUpdatesAsync(token), (_, t) => HandleSessionSnapshotAsync(_sessionClient.Snapshot, t), "session", token);
        _stalePump = MonitorStaleAsync(token);
        _historicalRepairPump = MonitorHistoricalRepairsAsync(token);
        _captureHealthPump = MonitorCaptureHealthAsync(token);
    }

    private async Task StopPumpsAsync()
    {
        var cancellation = _pumpCancellation;
        if (cancellation is null) return;
        _pumpCancellation = null;
        await cancellation.CancelAsync();
        // Every pump ends on cancellation without throwing, so this waits for them all.
        await Task.WhenAll(new[] { _orderedMarketPump, _quotePump, _barPump, _tapePump, _depthPump, _diagnosticPump,
            _sessionPump, _stalePump, _historicalRepairPump, _captureHealthPump }.OfType<Task>());
        _orderedMarketPump = _quotePump = _barPump = _tapePump = _depthPump = _diagnosticPump = null;
        _sessionPump = _stalePump = _historicalRepairPump = _captureHealthPump = null;
        cancellation.Dispose();
    }

    /// <summary>
    /// One failed item is reported and skipped, so a bad payload never stops its stream. A stream
    /// that fails as a whole is reported once and ends its pump.
    /// </summary>
    private async Task PumpAsync<T>(IAsyncEnumerable<T> source, Func<T, CancellationToken, Task> handle, string name, CancellationToken token)
    {
        await Task.Yield();
        try
        {
            await foreach (var item in source.WithCancellation(token))
            {
                try { await handle(item, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception) { await ReportPumpFailureAsync(name, exception, token); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await ReportPumpFailureAsync(name, exception, CancellationToken.None);
        }
    }

    private Task ReportPumpFailureAsync(string name, Exception exception, CancellationToken token) =>
        _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = BrokerDiagnosticSeverity.Error,
            Kind = BrokerDiagnosticKind.MarketData,
            Source = name,
            Message = $"{name} stream: {exception.Message}"
        }, token);

    /// <summary>
    /// A barrier completes once every record before it has been applied and the archive flushed;
    /// one asking for it first returns the subscribed feeds to Pending for the new connection.
    /// </summary>
    private async Task HandleMarketMessageAsync(BrokerMarketMessage message, CancellationToken token)
    {
        switch (message)
        {
            case BrokerMarketEvent item:
                item.Validate();
                if (item.Quote is { } quote) await IngestQuoteAsync(quote, token, item.Ingress);
                else if (item.Bar is { } bar) await HandleRealtimeBarAsync(bar, item.Ingress, token);
                else if (item.Trade is { } trade) await HandleTradeAsync(trade, item.Ingress, token);
                else await HandleDepthAsync(item.Depth!, item.Ingress, token);
                break;
            case BrokerMarketBarrier barrier:
                try
                {
                    if (barrier.InvalidateMarketFeeds) _runtimeCoordinator.InvalidateSubscribedMarketFeeds();
                    if (_marketDataArchive is not null) await _marketDataArchive.FlushAsync(token);
                    barrier.Completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    barrier.Completion.TrySetException(exception);
                    throw;
                }
                break;
            case BrokerCapturePause pause:
                await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = pause.Pause.TimestampUtc,
                    Severity = BrokerDiagnosticSeverity.Warning,
                    Kind = BrokerDiagnosticKind.Capture,
                    Source = "capture",
                    Message = $"Market capture paused: {pause.Pause.Reason}"
                }, token);
                await HandleSessionSnapshotAsync(_sessionClient.Snapshot, token);
                break;
        }
    }

    private Task HandleRealtimeBarAsync(RealtimeBarSnapshot bar, MarketIngressStamp? ingress, CancellationToken token)
    {
        _runtimeCoordinator.ApplyRealtimeBar(bar);
        return PublishLiveAsync(new ReplayEvent { Kind = ReplayEventKind.RealtimeBar, Bar = bar }, bar.InstrumentKey, ingress,
            () => _marketDataArchive!.AppendRealtimeBarAsync(bar, token), "bars", BrokerFeedKind.Bars, bar.TimestampUtc, token);
    }

    private Task HandleTradeAsync(TradePrint trade, MarketIngressStamp? ingress, CancellationToken token)
    {
        _runtimeCoordinator.ApplyTradePrint(trade);
        TradeObserver?.Invoke(trade);
        return PublishLiveAsync(new ReplayEvent { Kind = ReplayEventKind.TradePrint, Trade = trade }, trade.InstrumentKey, ingress,
            () => _marketDataArchive!.AppendTradePrintAsync(trade, token), "tape", BrokerFeedKind.Tape, trade.TimestampUtc, token);
    }

    /// <summary>
    /// A reset carries no data, so it does not count as proof that the depth feed works.
    /// </summary>
    private Task HandleDepthAsync(MarketDepthSnapshot depth, MarketIngressStamp? ingress, CancellationToken token)
    {
        _runtimeCoordinator.ApplyMarketDepth(depth);
        return PublishLiveAsync(new ReplayEvent { Kind = ReplayEventKind.MarketDepth, Depth = depth }, depth.InstrumentKey, ingress,
            () => _marketDataArchive!.AppendMarketDepthAsync(depth, token), "depth", depth.IsReset ? null : BrokerFeedKind.Depth,
            depth.TimestampUtc, token);
    }

    /// <summary>
    /// After runtime state: observers, then the archive, then the capability record. The event is
    /// available from its ingress receive time when it has one.
    /// </summary>
    private async Task PublishLiveAsync(ReplayEvent item, string instrumentKey, MarketIngressStamp? ingress,
        Func<ValueTask> archive, string source, BrokerFeedKind? feed, DateTimeOffset dataUtc, CancellationToken token)
    {
        MarketObserver?.Invoke(item with
        {
            AvailableAtUtc = ingress?.ReceivedAtUtc ?? DateTimeOffset.UtcNow,
            InstrumentKey = instrumentKey,
            Ingress = ingress
        });
        await ArchiveMarketDataAsync(archive, instrumentKey, source, token);
        if (feed is { } capability) QueueDataCapabilityRecord(instrumentKey, capability, dataUtc, token);
    }

    private async Task HandleDiagnosticAsync(IBrokerDiagnosticsEvent entry, CancellationToken token)
    {
        _runtimeCoordinator.ApplyDiagnostic(entry);
        await _diagnostics.RecordAsync(entry, token);
    }

    /// <summary>
    /// Publishes the coordinated view of a broker snapshot. Losing the connection marks subscribed
    /// instruments stale, and each instrument newly rejected for transaction precision is handed
    /// to PrecisionRejected once.
    /// </summary>
    private async Task HandleSessionSnapshotAsync(BrokerSessionSnapshot snapshot, CancellationToken token)
    {
        var previous = _snapshot;
        _snapshot = snapshot;
        var published = Snapshot;
        _sessionUpdates.Writer.TryWrite(published);
        MarketSessionObserver?.Invoke(published);
        if (previous.State == BrokerConnectionState.Connected && snapshot.State != BrokerConnectionState.Connected)
            _runtimeCoordinator.MarkSubscribedStale();
        if (PrecisionRejected is not { } rejected) return;
        foreach (var key in snapshot.RejectedPrecisionInstruments.Except(previous.RejectedPrecisionInstruments, StringComparer.OrdinalIgnoreCase))
            await rejected(key, token);
    }

    /// <summary>
    /// Marks stale data at each check and starts a previous-close check while connected. The close
    /// check is not awaited: it may wait on a download, and an overlapping one returns at once.
    /// </summary>
    private async Task MonitorStaleAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(_staleCheckInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                _runtimeCoordinator.MarkStale(_staleAfter);
                if (_snapshot.State == BrokerConnectionState.Connected)
                    _ = CheckPrimaryClosesAsync(token).ContinueWith(
                        task => ReportPumpFailureAsync("previous-session-close", task.Exception!.GetBaseException(), CancellationToken.None),
                        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Drains both repair queues at the operation interval, which settings may change between
    /// rounds.
    /// </summary>
    private async Task MonitorHistoricalRepairsAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(_base100BackfillCheckInterval, token);
                try
                {
                    await DrainBase100BackfillQueueAsync(token);
                    await DrainDailyBarBackfillQueueAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception) { await ReportPumpFailureAsync("historical-repair", exception, token); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs every request the queue releases, one at a time and spaced by the request interval,
    /// while connected. A request that throws is marked failed in the queue and in its operation.
    /// </summary>
    private async Task DrainBase100BackfillQueueAsync(CancellationToken token)
    {
        var queue = _runtimeCoordinator.Base100AnchorBackfillQueue;
        while (_snapshot.State == BrokerConnectionState.Connected
               && queue.TryDequeueReady(DateTimeOffset.UtcNow, out var request, out _) && request is not null)
        {
            UpsertBase100Operation(request, BrokerOperationState.Running, "Running.");
            try
            {
                await HealBase100AnchorAsync(request, token);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
            {
                queue.MarkFailed(request, exception.Message);
                UpsertBase100Operation(request, BrokerOperationState.Failed, exception.Message);
            }
            catch (OperationCanceledException)
            {
                queue.MarkFailed(request, "Cancelled.");
                UpsertBase100Operation(request, BrokerOperationState.Cancelled, "Cancelled.");
                throw;
            }
            await DelayHistoricalRepairRequestAsync(token);
        }
    }

    /// <summary>
    /// Same as the base-100 drain; the daily-bar queue has no outcome of its own, so every
    /// dispatched request is completed there whatever happened.
    /// </summary>
    private async Task DrainDailyBarBackfillQueueAsync(CancellationToken token)
    {
        var queue = _runtimeCoordinator.DailyBarBackfillQueue;
        while (_snapshot.State == BrokerConnectionState.Connected
               && queue.TryDequeueReady(DateTimeOffset.UtcNow, out var request, out _) && request is not null)
        {
            UpsertDailyBarOperation(request, BrokerOperationState.Running, "Running.");
            try
            {
                await RequestDailyBarBackfillAsync(request, token);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
            {
                UpsertDailyBarOperation(request, BrokerOperationState.Failed, exception.Message);
            }
            catch (OperationCanceledException)
            {
                UpsertDailyBarOperation(request, BrokerOperationState.Cancelled, "Cancelled.");
                throw;
            }
            finally
            {
                queue.MarkCompleted(request);
            }
            await DelayHistoricalRepairRequestAsync(token);
        }
    }

    /// <summary>
    /// The pause between two historical repair requests is the operation interval from settings.
    /// </summary>
    private Task DelayHistoricalRepairRequestAsync(CancellationToken token) =>
        Task.Delay(_base100BackfillCheckInterval, token);

    private void UpsertBase100Operation(Base100AnchorBackfillRequest request, BrokerOperationState state, string message) =>
        UpsertRepairOperation(request.RequestKey, Base100Operation, request.InstrumentKey,
            $"{request.Anchor.Id} {request.MarketDate:yyyy-MM-dd} {request.EndTimestampUtc - request.Duration:HH:mm:ss}-{request.EndTimestampUtc:HH:mm:ss} UTC",
            request.EnqueuedAtUtc, state, message);

    private void UpsertDailyBarOperation(DailyBarBackfillRequest request, BrokerOperationState state, string message) =>
        UpsertRepairOperation(request.RequestKey, DailyBarOperation, request.InstrumentKey,
            $"daily bar {request.Date:yyyy-MM-dd}", request.EnqueuedAtUtc, state, message);

    /// <summary>
    /// The start time is kept from the running snapshot; a final state also sets the completion.
    /// </summary>
    private void UpsertRepairOperation(string operationId, string operation, string instrumentKey, string detail,
        DateTimeOffset enqueuedAtUtc, BrokerOperationState state, string message)
    {
        var now = DateTimeOffset.UtcNow;
        var instrument = _runtimeCoordinator.GetState(instrumentKey)?.Instrument;
        lock (_operationsGate)
        {
            _historicalRepairOperations.Add(operationId);
            var existing = _operations.GetValueOrDefault(operationId);
            StoreOperationSnapshot(new BrokerOperationSnapshot
            {
                OperationId = operationId,
                Operation = operation,
                State = state,
                InstrumentKey = instrumentKey,
                InstrumentLabel = instrument is null ? instrumentKey : ResolveInstrumentLabel(instrument),
                Detail = detail,
                Message = message,
                EnqueuedAtUtc = enqueuedAtUtc,
                StartedAtUtc = state == BrokerOperationState.Running ? now : existing?.StartedAtUtc,
                CompletedAtUtc = state is BrokerOperationState.Pending or BrokerOperationState.Running ? null : now,
                LastUpdatedUtc = now
            });
        }
    }

    /// <summary>
    /// Operations stopped by a disconnect keep their cancelled snapshot until reconnect; only a
    /// write with allowReinsert replaces them. Past MaxOperationSnapshots the oldest finished
    /// operations are dropped.
    /// </summary>
    private void StoreOperationSnapshot(BrokerOperationSnapshot snapshot, bool allowReinsert = false)
    {
        lock (_operationsGate)
        {
            if (!allowReinsert && _stoppedRepairOperations.Contains(snapshot.OperationId)) return;
            _operations[snapshot.OperationId] = snapshot;
            foreach (var old in _operations.Values
                         .Where(operation => operation.State is not (BrokerOperationState.Pending or BrokerOperationState.Running))
                         .OrderBy(operation => operation.LastUpdatedUtc)
                         .Take(_operations.Count - MaxOperationSnapshots).ToArray())
            {
                _operations.Remove(old.OperationId);
                _historicalRepairOperations.Remove(old.OperationId);
            }
            _operationUpdates.Writer.TryWrite(snapshot);
        }
    }

    /// <summary>
    /// Lists queued requests as pending operations. One already pending or running is left as it
    /// is; a finished one whose request was queued again becomes pending again.
    /// </summary>
    private void RefreshBase100PendingOperations()
    {
        foreach (var request in _runtimeCoordinator.Base100AnchorBackfillQueue.SnapshotPending())
            if (!IsOpenOperation(request.RequestKey))
                UpsertBase100Operation(request, BrokerOperationState.Pending, "Queued.");
    }

    private void RefreshDailyBarPendingOperations()
    {
        foreach (var request in _runtimeCoordinator.DailyBarBackfillQueue.SnapshotPending())
            if (!IsOpenOperation(request.RequestKey))
                UpsertDailyBarOperation(request, BrokerOperationState.Pending, "Queued.");
    }

    private bool IsOpenOperation(string operationId) =>
        _operations.TryGetValue(operationId, out var operation)
        && operation.State is BrokerOperationState.Pending or BrokerOperationState.Running;

    /// <summary>
    /// Without an archive nothing is written. A failed write is reported and does not stop the
    /// caller, because live state and observers have already taken the data.
    /// </summary>
    private async Task ArchiveMarketDataAsync(Func<ValueTask> write, string instrumentKey, string source, CancellationToken token)
    {
        if (_marketDataArchive is null) return;
        try
        {
            await write();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Error,
                Kind = BrokerDiagnosticKind.Persistence,
                Source = source,
                InstrumentKey = instrumentKey,
                Message = $"{instrumentKey}: {source} archive write failed: {exception.Message}"
            }, token);
        }
    }

    /// <summary>
    /// Data received on a feed proves the broker serves it, so the capability is stored with the
    /// feed's current state (Live unless the feed is delayed or frozen). Each instrument and feed
    /// is stored at most once per DataCapabilityPersistMinimumInterval unless forced.
    /// </summary>
    private async Task RecordDataCapabilityAsync(string instrumentKey, BrokerFeedKind feed, DateTimeOffset dataUtc,
        CancellationToken token, bool force = false)
    {
        if (_capabilityStore is null) return;
        var now = DateTimeOffset.UtcNow;
        var key = new BrokerFeedCapabilityKey(instrumentKey.ToUpperInvariant(), feed);
        lock (_capabilityPersistenceGate)
        {
            if (!force && _lastDataCapabilityPersistUtc.TryGetValue(key, out var last) && now - last < DataCapabilityPersistMinimumInterval)
                return;
            _lastDataCapabilityPersistUtc[key] = now;
        }
        var state = _runtimeCoordinator.GetState(instrumentKey);
        var status = feed switch
        {
            BrokerFeedKind.Quote => state?.QuoteStatus,
            BrokerFeedKind.Bars => state?.BarsStatus,
            BrokerFeedKind.Tape => state?.TapeStatus,
            _ => state?.DepthStatus
        };
        try
        {
            await _capabilityStore.SaveBrokerCapabilityAsync(new BrokerFeedCapability
            {
                InstrumentKey = instrumentKey,
                Feed = feed,
                State = status?.State is InstrumentFeedStateKind.Delayed or InstrumentFeedStateKind.Frozen or InstrumentFeedStateKind.DelayedFrozen
                    ? status.State : InstrumentFeedStateKind.Live,
                Message = $"{feed} data received.",
                LastObservedUtc = now,
                LastDataUtc = dataUtc
            }, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = now,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Persistence,
                Source = "broker-capability",
                InstrumentKey = instrumentKey,
                Message = $"{instrumentKey}: {feed} capability not stored: {exception.Message}"
            }, token);
        }
    }

    /// <summary>
    /// The live paths do not wait for the store; the interval check runs before this returns.
    /// </summary>
    private void QueueDataCapabilityRecord(string instrumentKey, BrokerFeedKind feed, DateTimeOffset dataUtc, CancellationToken token) =>
        _ = RecordDataCapabilityAsync(instrumentKey, feed, dataUtc, token);

    private static string ResolveInstrumentLabel(ResolvedInstrument instrument) =>
        !string.IsNullOrWhiteSpace(instrument.DisplaySymbol) ? instrument.DisplaySymbol
        : !string.IsNullOrWhiteSpace(instrument.LocalSymbol) ? instrument.LocalSymbol
        : !string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Symbol
        : instrument.StableKey;

    /// <summary>
    /// The requested date may be a holiday, so the latest bar dated on or before it is taken.
    /// </summary>
    private static RealtimeBarSnapshot? SelectDailyBar(IReadOnlyList<RealtimeBarSnapshot> bars, DailyBarBackfillRequest request) =>
        bars.Where(bar => bar.Close > 0 && LocalDate(bar.TimestampUtc, request.TimeZoneId) <= request.Date)
            .OrderBy(bar => bar.TimestampUtc)
            .LastOrDefault();

    private static DailyBarSnapshot ToDailyBar(RealtimeBarSnapshot bar, string timeZoneId) => new()
    {
        InstrumentKey = bar.InstrumentKey,
        Date = LocalDate(bar.TimestampUtc, timeZoneId),
        TimestampUtc = bar.TimestampUtc,
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = bar.Volume
    };

    /// <summary>
    /// A complete daily bar with a coherent positive range can carry an official close; a
    /// partial bar of the running session cannot.
    /// </summary>
    private static bool IsConfirmedOfficialCloseCandidate(RealtimeBarSnapshot bar) =>
        !bar.IsPartial && bar.Close > 0 && bar.Low > 0 && bar.High >= bar.Low
        && bar.Close >= bar.Low && bar.Close <= bar.High;

    private static DateOnly LocalDate(DateTimeOffset timestampUtc, string timeZoneId) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(timestampUtc, WorkspaceTimeZone.Resolve(timeZoneId)).DateTime);

    /// <summary>
    /// Archived realtime bars of the anchor window, oldest first. No reader, or a failed read,
    /// gives none, and the broker is then asked.
    /// </summary>
    private async Task<IReadOnlyList<RealtimeBarSnapshot>> TryLoadBase100AnchorFromArchiveAsync(
        Base100AnchorBackfillRequest request, string instrumentLabel, CancellationToken token)
    {
        if (_marketDataArchiveReader is null) return [];
        var fromUtc = request.EndTimestampUtc - request.Duration;
        var bars = new List<RealtimeBarSnapshot>();
        try
        {
            await foreach (var bar in _marketDataArchiveReader.ReadRealtimeBarsAsync(
                               request.MarketDate, request.InstrumentKey, fromUtc, request.EndTimestampUtc, token))
                if (bar.TimestampUtc >= fromUtc && bar.TimestampUtc <= request.EndTimestampUtc) bars.Add(bar);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Persistence,
                Source = Base100Operation,
                InstrumentKey = request.InstrumentKey,
                Message = $"{instrumentLabel}: base100-backfill {request.Anchor.Id} archive read failed: {exception.Message}"
            }, token);
            return [];
        }
        return [.. bars.OrderBy(bar => bar.TimestampUtc)];
    }

    /// <summary>
    /// Notes in diagnostics that an instrument's context was recorded, or that the instrument left
    /// the workspace; notify raises the entry from Trace to Info.
    /// </summary>
    private Task RecordInstrumentResolvedAsync(ResolvedInstrument instrument, bool notify, CancellationToken token, bool isPresent) =>
        _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = notify ? BrokerDiagnosticSeverity.Info : BrokerDiagnosticSeverity.Trace,
            Kind = BrokerDiagnosticKind.Subscription,
            Source = "instrument-context",
            InstrumentKey = instrument.StableKey,
            Message = isPresent
                ? $"{ResolveInstrumentLabel(instrument)}: instrument context recorded (conId {instrument.ConId})."
                : $"{ResolveInstrumentLabel(instrument)}: instrument removed from the workspace."
        }, token);
}
