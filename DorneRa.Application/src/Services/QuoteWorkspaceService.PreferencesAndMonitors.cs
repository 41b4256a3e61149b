/*
 * Keeps each instrument's feed choices in step across three places: the stored workspace
 * (_workspace), the in-memory runtime state (_runtime) and the live broker (_broker). It also runs
 * the background work that keeps them current. Preference and depth-visibility changes are saved
 * to storage and applied to the runtime, and they are pushed to the broker when the session is
 * connected; broker refusals come back as capabilities and diagnostics. Three start/stop pairs run
 * periodic monitors for acquisition hours, intraday backfill and futures rollover, each driven by
 * _timeProvider and owning its own cancellation source and task. _tradeDepthGate,
 * _acquisitionHoursGate and _futuresRolloverGate serialize the work that changes broker feeds, and
 * DisposeAsync tears everything down in a fixed order.
 */
using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    /// <summary>
    /// Shows or hides trade depth for one instrument, serialized by _tradeDepthGate. Membership in
    /// _visibleTradeDepthKeys is changed first. If the broker step or anything after it throws,
    /// membership is put back to what it was, so the set does not keep a change that failed. A hide
    /// that leaves depth off by preference clears the temporary depth request; a show with depth
    /// off by preference raises one.
    /// </summary>
    public async Task SetTradeDepthVisibleAsync(string instrumentKey, bool visible, CancellationToken cancellationToken = default)
    {
        // Throws for null, empty or whitespace keys before the gate is taken, so that path needs
        // no release.
        ArgumentException.ThrowIfNullOrWhiteSpace(instrumentKey);
        await _tradeDepthGate.WaitAsync(cancellationToken);
        try
        {
            // Captured before the set changes; the catch block below uses it to roll back.
            var previouslyVisible = _visibleTradeDepthKeys.ContainsKey(instrumentKey);
            // Asking for the visibility the set already shows is a no-op: no broker call and no
            // runtime change.
            if (previouslyVisible == visible)
            {
                return;
            }
            if (visible)
            {
                _visibleTradeDepthKeys.TryAdd(instrumentKey, 0);
            }
            else
            {
                _visibleTradeDepthKeys.TryRemove(instrumentKey, out _);
            }
            try
            {
                var state = _runtime.GetState(instrumentKey);
                // Without a subscribed instrument on a connected session there is nothing to tell
                // the broker, and only the set change stands. Only a hide can still clear a
                // temporary request here. A null state makes the comparison with false fail, so
                // nothing is cleared for an instrument the runtime does not know.
                if (state is null || !state.IsSubscribed || Session.State != BrokerConnectionState.Connected)
                {
                    if (!visible && state?.Preferences?.Feeds?.DepthEnabled == false)
                    {
                        _runtime.SetTemporaryDepthRequested(instrumentKey, false);
                    }
                    return;
                }
                // A preference with depth already on, or a depth status of Unsupported, skips the
                // temporary request; the broker call below is still made.
                if (visible && !state.Preferences.Feeds.DepthEnabled && state.DepthStatus.State != InstrumentFeedStateKind.Unsupported)
                {
                    _runtime.SetTemporaryDepthRequested(instrumentKey, true);
                }
                var result = await _broker.SetTemporaryDepthAsync(instrumentKey, visible, cancellationToken);
                // && binds tighter than ||, so this reads as Failed, or Skipped with
                // IsBrokerCapabilitySkip. A plain Skipped result or a null result falls through to
                // the else branch.
                if (result is not null
                    && (result.State == BrokerFeedSubscriptionState.Failed
                        || result.State == BrokerFeedSubscriptionState.Skipped && result.IsBrokerCapabilitySkip))
                {
                    // The single feed result is wrapped as a one-feed subscription result so it is
                    // persisted through the same path as full subscriptions. It is then mirrored
                    // into the runtime as a depth capability, with the state defaulting to
                    // Unsupported when the classifier returns null.
                    await PersistSubscriptionResultAsync(new BrokerSubscriptionResult { InstrumentKey = instrumentKey, Feeds = [result] }, cancellationToken);
                    _runtime.ApplyBrokerCapability(new BrokerFeedCapability
                    {
                        InstrumentKey = instrumentKey,
                        Feed = BrokerFeedKind.Depth,
                        State = BrokerCapabilityClassifier.ClassifySubscriptionResult(result) ?? InstrumentFeedStateKind.Unsupported,
                        ErrorCode = result.ErrorCode,
                        Message = result.Message,
                        LastObservedUtc = _timeProvider.GetUtcNow()
                    });
                }
                else if (!visible && _runtime.GetState(instrumentKey)?.Preferences.Feeds.DepthEnabled != true)
                {
                    // Reached on a hide whose broker result was null or not a refusal. State is
                    // read again because the broker call was awaited in between, and the temporary
                    // request is cleared unless the preference now has depth on.
                    _runtime.SetTemporaryDepthRequested(instrumentKey, false);
                }
            }
            catch
            {
                // Restores the membership from before the call for any exception, cancellation
                // included, then rethrows the original exception.
                if (previouslyVisible)
                {
                    _visibleTradeDepthKeys.TryAdd(instrumentKey, 0);
                }
                else
                {
                    _visibleTradeDepthKeys.TryRemove(instrumentKey, out _);
                }
                throw;
            }
        }
        finally
        {
            // Runs on every path once the wait has succeeded, including the early returns inside
            // the try.
            _ = _tradeDepthGate.Release();
        }
    }

    /// <summary>
    /// Passes straight through to the workspace store; no runtime or broker state is consulted.
    /// </summary>
    public ValueTask<QuotePreferences> LoadPreferencesAsync(string instrumentKey, CancellationToken cancellationToken = default) =>
        _workspace.LoadPreferencesAsync(instrumentKey, cancellationToken);

    /// <summary>
    /// Clears a stored depth refusal by saving a Pending depth capability with a retry message and
    /// the current time, then resets the runtime depth state. The save comes first, so if it throws
    /// the runtime is left unchanged.
    /// </summary>
    private async Task ClearDepthRefusalAsync(string key, CancellationToken token)
    {
        await _workspace.SaveBrokerCapabilityAsync(new BrokerFeedCapability
        {
            InstrumentKey = key,
            Feed = BrokerFeedKind.Depth,
            State = InstrumentFeedStateKind.Pending,
            Message = "Depth retry requested.",
            LastObservedUtc = _timeProvider.GetUtcNow()
        }, token);
        _runtime.ResetDepthForRetry(key);
    }

    /// <summary>
    /// Turns depth on and saves through SavePreferencesAsync. Example: if the prior has depth off,
    /// SavePreferencesAsync sees the off-to-on change and clears the refusal itself. If the prior
    /// has depth on and the session is connected, the refusal is cleared here, and
    /// SavePreferencesAsync's reload still sees depth on, so it does not clear it again. If the
    /// prior has depth on and the session is disconnected, neither step clears it.
    /// </summary>
    public async Task RetryMarketDepthAsync(string instrumentKey, CancellationToken cancellationToken = default)
    {
        var prior = await _workspace.LoadPreferencesAsync(instrumentKey, cancellationToken);
        var updated = prior with { Feeds = prior.Feeds with { DepthEnabled = true } };
        // The refusal is cleared here when the session is connected and depth is already on.
        // SavePreferencesAsync clears it whenever depth goes from off to on.
        if (Session.State == BrokerConnectionState.Connected && prior.Feeds.DepthEnabled)
        {
            await ClearDepthRefusalAsync(instrumentKey, cancellationToken);
        }
        await SavePreferencesAsync(updated, cancellationToken);
    }

    /// <summary>
    /// The steps run in this order: load the stored prior, clear a depth refusal on an off-to-on
    /// change, validate precision, push a precision change to a connected broker, persist, and
    /// apply to the runtime. After that it undoes precision for a rejected instrument,
    /// force-records the runtime context, and reconciles acquisition hours when the
    /// extended-session or precision flag changed. Every change test compares against the stored
    /// prior, not the runtime.
    /// </summary>
    public async ValueTask SavePreferencesAsync(QuotePreferences preferences, CancellationToken cancellationToken = default)
    {
        var prior = await _workspace.LoadPreferencesAsync(preferences.InstrumentKey, cancellationToken);
        // This clear happens whether or not the session is connected.
        if (preferences.Feeds.DepthEnabled && !prior.Feeds.DepthEnabled)
        {
            await ClearDepthRefusalAsync(preferences.InstrumentKey, cancellationToken);
        }
        if (preferences.Feeds.TransactionPrecisionEnabled)
        {
            var runtimeState = _runtime.GetState(preferences.InstrumentKey);
            // A null runtime state also matches "is not", so enabling precision for an instrument
            // missing from the runtime throws. Only the security types STK and FUT pass. The throw
            // comes after any refusal clear above but before anything is persisted.
            if (runtimeState?.Instrument.SecurityType is not ("STK" or "FUT"))
            {
                throw new InvalidOperationException("Transaction precision is available for stocks and futures.");
            }
        }
        // Only a change in the precision flag reaches the broker, and only while connected. The
        // value sent is the acquisition-hours plan for the current time. It is false when
        // ResolveFeeds yields PrecisionEnabled false, even for an enabled preference, and false
        // when no runtime state exists.
        if (prior.Feeds.TransactionPrecisionEnabled != preferences.Feeds.TransactionPrecisionEnabled
            && Session.State == BrokerConnectionState.Connected)
        {
            var resolved = _runtime.GetState(preferences.InstrumentKey);
            await _broker.SetTransactionPrecisionAsync(
                preferences.InstrumentKey,
                resolved is not null && InstrumentAcquisitionHours.ResolveFeeds(
                    resolved.Instrument,
                    preferences.Feeds,
                    _timeProvider.GetUtcNow()).PrecisionEnabled,
                cancellationToken);
        }
        // Storage is written before the runtime, so a save that throws leaves the runtime on the
        // old preferences.
        await _workspace.SavePreferencesAsync(preferences, cancellationToken);
        _runtime.ApplyPreferences(preferences);
        // Example: the session lists the key as rejected and the caller enables precision. The
        // record just saved is reloaded, precision is set back to false, and it is saved and
        // applied again, so the call ends with precision off.
        if (preferences.Feeds.TransactionPrecisionEnabled
            && Session.RejectedPrecisionInstruments.Contains(preferences.InstrumentKey))
        {
            await ResetRejectedPrecisionAsync(preferences.InstrumentKey, cancellationToken);
        }
        var updatedState = _runtime.GetState(preferences.InstrumentKey);
        if (updatedState is not null)
        {
            // Runs on every save, connected or not, using the state produced by ApplyPreferences.
            await _broker.RecordRuntimeContextAsync(updatedState.Instrument, false, cancellationToken, force: true);
        }
        if (prior.Feeds.ExtendedSessionEnabled != preferences.Feeds.ExtendedSessionEnabled
            || prior.Feeds.TransactionPrecisionEnabled != preferences.Feeds.TransactionPrecisionEnabled)
        {
            // Reconciliation is limited to this one key. It takes _acquisitionHoursGate again and
            // may subscribe, unsubscribe or change bar and precision feeds. SessionRecovery is
            // scheduled only for an extended-session change, and the null-conditional call skips
            // it when no recovery object exists.
            if (Session.State == BrokerConnectionState.Connected)
            {
                await ReconcileAcquisitionHoursAsync([preferences.InstrumentKey], cancellationToken);
                if (prior.Feeds.ExtendedSessionEnabled != preferences.Feeds.ExtendedSessionEnabled
                    && _runtime.GetState(preferences.InstrumentKey) is { } active)
                {
                    SessionRecovery?.Schedule(active.Instrument, preferences.Feeds);
                }
            }
        }
    }

    /// <summary>
    /// Turns precision off in storage and in the runtime for a key the session reports as rejected.
    /// It returns without change when the key is not rejected or the stored preference already has
    /// precision off, and it makes no broker call.
    /// </summary>
    private async Task ResetRejectedPrecisionAsync(string key, CancellationToken token)
    {
        if (!Session.RejectedPrecisionInstruments.Contains(key))
        {
            return;
        }
        var preferences = await _workspace.LoadPreferencesAsync(key, token);
        if (!preferences.Feeds.TransactionPrecisionEnabled)
        {
            return;
        }
        preferences = preferences with { Feeds = preferences.Feeds with { TransactionPrecisionEnabled = false } };
        await _workspace.SavePreferencesAsync(preferences, token);
        _runtime.ApplyPreferences(preferences);
    }

    /// <summary>
    /// This and the snapshot and stream members below delegate directly to the runtime, diagnostics
    /// or broker and add no locking or filtering of their own.
    /// </summary>
    public IReadOnlyList<InstrumentRuntimeState> GetRuntimeSnapshot() => _runtime.Snapshot();

    public bool ContainsRuntimeInstrument(string instrumentKey) =>
        _runtime.GetState(instrumentKey) is not null;

    public IReadOnlyList<IBrokerDiagnosticsEvent> GetDiagnosticsSnapshot() => _diagnostics.Snapshot();

    public IReadOnlyList<BrokerOperationSnapshot> GetOperationsSnapshot() => _broker.GetOperationsSnapshot();

    public void ApplyOperationSettings(BrokerOperationSettings settings) => _broker.ApplyOperationSettings(settings);

    public IAsyncEnumerable<BrokerSessionSnapshot> ReadSessionUpdatesAsync(CancellationToken cancellationToken = default) =>
        _broker.ReadSessionUpdatesAsync(cancellationToken);

    public IAsyncEnumerable<InstrumentRuntimeState> ReadRuntimeUpdatesAsync(CancellationToken cancellationToken = default) =>
        _runtime.ReadUpdatesAsync(cancellationToken);

    public IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(CancellationToken cancellationToken = default) =>
        _diagnostics.ReadAsync(cancellationToken);

    public IAsyncEnumerable<BrokerOperationSnapshot> ReadOperationsAsync(CancellationToken cancellationToken = default) =>
        _broker.ReadOperationsAsync(cancellationToken);

    /// <summary>
    /// Fetches retained intraday bars for many instruments in one broker call, then gives every
    /// listed instrument a final status, even when the call failed. Bars go to the runtime only
    /// when the result succeeded and at least one timeframe came back Received, while the live tape
    /// always receives a result, possibly empty. Example: a result with Success true, three bars
    /// and every timeframe failed still reports Received to the tape and runtime status, yet
    /// appends no runtime bars.
    /// </summary>
    private async Task BackfillIntradayRealtimeBarsAsync(IReadOnlyList<ResolvedInstrument> instruments, CancellationToken cancellationToken)
    {
        // This empty dictionary remains in place when the broker call throws, so every instrument
        // then gets a null result and the status Failed.
        var resultsByContract = new Dictionary<string, InstrumentHistoricalBarResult>(StringComparer.Ordinal);
        var timeframes = IntradayBackfillBackstop.Timeframes;
        try
        {
            // IB history limits are limits of different shapes: pacing, simultaneous requests,
            // maximum pages, and adaptive cooldowns. Keep one global request lane, complete
            // contracts continuously, walk the frame cycle slowly on every lane, and never
            // retry past the single retained page.
            resultsByContract = await _broker.AcquirePaginatedIntradayHistoricalBarsAsync(
                instruments,
                IntradayBackfillBackstop.RangeSize,
                timeframes,
                cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Cancellation from some other token is swallowed silently by the catch above. Every
            // other exception, including cancellation of this method's own token, is recorded here
            // as a warning, with the full exception text in Payload.
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.MarketData,
                Source = "historical-backfill",
                Message = $"Retained intraday history acquisition ended: {error.Message}",
                Payload = error.ToString()
            }, cancellationToken);
        }

        foreach (var instrument in instruments)
        {
            // Missing entries give null, which the helpers below turn into Failed and a fixed
            // description.
            var result = resultsByContract.GetValueOrDefault(instrument.StableKey);
            if (result is { Success: true }
                && result.Timeframes.Any(timeframe =>
                    timeframe.Success && timeframe.RequestStatus == HistoricalDataRequestStatus.Received))
            {
                _runtime.AppendHistoricalBars(instrument.StableKey, result.Bars);
            }
            var status = retainedHistoryLoadStatus(result);
            // Bars are sorted ascending by timestamp before conversion and tagged
            // HistoricalRetained. A null result sends an empty array with status Failed.
            _liveTape.BackfillResult(instrument.StableKey, new IntradayTapeBackfillResult(
                result?.Bars.OrderBy(bar => bar.TimestampUtc).Select(bar => new IntradayTapeBackfillBar(
                    bar.TimestampUtc,
                    bar.Open,
                    bar.High,
                    bar.Low,
                    bar.Close,
                    bar.Volume,
                    null,
                    null,
                    IntradayTapeBackfillSource.HistoricalRetained)).ToArray() ?? [],
                status,
                description(result)));
            // For every instrument, whether bars arrived or not, load-in-progress is cleared first
            // and then the final load state is set.
            _runtime.SetHistoricalBarLoadInProgress(instrument.StableKey, false, status);
            _runtime.SetHistoricalBarLoadState(instrument.StableKey, status);
        }

        // No result counts as failed; an answered request with no bars is NoData.
        static HistoricalDataRequestStatus retainedHistoryLoadStatus(InstrumentHistoricalBarResult? result) =>
            result is not { Success: true } ? HistoricalDataRequestStatus.Failed
            : result.Bars.Count > 0 ? HistoricalDataRequestStatus.Received
            : HistoricalDataRequestStatus.NoData;
        static string description(InstrumentHistoricalBarResult? result) =>
            result?.Message ?? "Retained intraday history was not acquired.";
    }

    /// <summary>
    /// Example: a value at 14:05:09 prints "14:05:09 UTC"; null prints "-".
    /// </summary>
    private static string FormatDecisionTimestamp(DateTimeOffset? timestampUtc) =>
        timestampUtc?.ToString("HH:mm:ss 'UTC'") ?? "-";
    /// <summary>
    /// The window start is the end minus the duration. Example: an end of 14:30:00, a duration of
    /// 30 minutes and a bar size of "1 min" give "14:00:00-14:30:00 UTC (1 min)".
    /// </summary>
    private static string FormatRequestWindow(HistoricalRealtimeBarBackfillRequest request)
    {
        var from = request.EndTimestampUtc.Subtract(request.Duration);
        return $"{from:HH:mm:ss}-{request.EndTimestampUtc:HH:mm:ss} UTC ({request.BarSize})";
    }
    /// <summary>
    /// Price, volume, WAP and trade-count values are copied from the realtime bar, while BarSize,
    /// WhatToShow and UseRegularTradingHours are taken from the request.
    /// </summary>
    internal static HistoricalBarSnapshot ToHistoricalBar(
        RealtimeBarSnapshot bar,
        HistoricalRealtimeBarBackfillRequest request) => new()
        {
            InstrumentKey = bar.InstrumentKey,
            TimestampUtc = bar.TimestampUtc,
            BarSize = request.BarSize,
            WhatToShow = request.WhatToShow,
            UseRegularTradingHours = request.UseRegularTradingHours,
            Open = bar.Open,
            High = bar.High,
            Low = bar.Low,
            Close = bar.Close,
            Wap = bar.Wap,
            Volume = bar.Volume,
            TradeCount = bar.TradeCount
        };
    /// <summary>
    /// Resolves benchmark relations from the layout's configured benchmarks and the watchlist and
    /// publishes them to the runtime. It force-records the runtime context of the first runtime
    /// instrument only, then logs the outcome. Any configured benchmarks give "Loaded N"; none
    /// configured and none resolved give the no-relation text; none configured but some resolved
    /// give "Inferred N". Example: zero configured and two resolved log "Inferred 2 legacy
    /// benchmark relation(s) from the watchlist."
    /// </summary>
    private async Task ApplyBenchmarkRelationsAsync(
        WorkspaceLayoutDocument layout,
        IReadOnlyList<ResolvedInstrument> watchlist,
        CancellationToken cancellationToken)
    {
        var relations = LegacyBenchmarkRelationResolver.Resolve(layout.Benchmarks, watchlist);
        _runtime.SetBenchmarks(relations);
        var first = _runtime.Snapshot().FirstOrDefault();
        if (first is not null)
        {
            await _broker.RecordRuntimeContextAsync(first.Instrument, false, cancellationToken, force: true);
        }
        await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = BrokerDiagnosticSeverity.Info,
            Kind = BrokerDiagnosticKind.Session,
            Source = "benchmarks",
            Message = layout.Benchmarks.Count > 0
                ? $"Loaded {relations.Count} configured benchmark relation(s)."
                : relations.Count == 0
                    ? "No configured benchmark relation and no legacy benchmark pair could be inferred from the watchlist."
                    : $"Inferred {relations.Count} legacy benchmark relation(s) from the watchlist."
        }, cancellationToken);
    }
    public async ValueTask DisposeAsync()
    {
        // Effects which cannot be delivered because the process is ending are not re-queued as
        // work. Lifecycle cancellation drops any pending first-page application so it cannot
        // wait indefinitely behind a broker request which has already been asked to stop.
        // Detach before cancelling the process gate: incoming trades are by then short-lived
        // catch-up calls with a constant maximum age, rather than a background application
        // queue that can receive fresh work while dispose is creating the gate.
        _broker.TradeObserver = null;
        await _transactionRecoveryLifetime.CancelAsync();
        // The worker reference is read under _liveTapeGate and awaited after the lock, since C#
        // does not allow await inside a lock statement.
        Task liveTapeWorker;
        lock (_liveTapeGate)
        {
            liveTapeWorker = _liveTapeWorker;
        }
        await liveTapeWorker;
        // A late timer or manual-refresh callback may be waiting only until its immediate
        // cancellation check. Waiting here fences the separate startup/manual recovery gate
        // before process shutdown; its callback cannot start future work after cancellation.
        await _transactionRecoveryGate.WaitAsync();
        // Released at once; the wait serves only as a fence, so the gate is left free afterwards.
        _transactionRecoveryGate.Release();
        if (SessionRecovery is not null)
        {
            await SessionRecovery.DisposeAsync();
        }
        // The monitors stop after SessionRecovery is disposed. Each stop cancels its monitor,
        // awaits the task and clears its fields, and it returns at once if the monitor never
        // started.
        await StopIntradayBackfillMonitorAsync();
        await StopAcquisitionHoursMonitorAsync();
        await StopFuturesRolloverMonitorAsync();
        // The market observers are detached before the broker is disposed.
        _broker.MarketObserver = null;
        _broker.MarketBatchObserver = null;
        _broker.MarketSessionObserver = null;
        await Opportunities.DisposeAsync();
        if (_broker is not null)
        {
            await _broker.DisposeAsync();
        }
        _broker.SessionBarsLoaded = null;
        // The archive reader is disposed only when it implements IAsyncDisposable; otherwise it is
        // left as is.
        if (_marketDataArchiveReader is IAsyncDisposable disposable)
        {
            await disposable.DisposeAsync();
        }
    }

    /// <summary>
    /// Disconnects the broker first, then marks every runtime instrument unsubscribed with the
    /// reason "Disconnected.". Each instrument's context is then force-recorded from the updated
    /// state.
    /// </summary>
    private async Task DisconnectCoreAsync(CancellationToken cancellationToken)
    {
        await _broker.DisconnectAsync(cancellationToken);
        _runtime.MarkAllUnsubscribed("Disconnected.");
        foreach (var state in _runtime.Snapshot())
        {
            await _broker.RecordRuntimeContextAsync(state.Instrument, false, cancellationToken, force: true);
        }
    }

    /// <summary>
    /// Starting is a no-op while the monitor task is still running. A completed task, including a
    /// faulted one, is replaced by a new task with a new cancellation source.
    /// </summary>
    private void StartAcquisitionHoursMonitor()
    {
        if (_acquisitionHoursMonitorTask is not null && !_acquisitionHoursMonitorTask.IsCompleted)
        {
            return;
        }
        _acquisitionHoursMonitorCancellation = new CancellationTokenSource();
        _acquisitionHoursMonitorTask = MonitorAcquisitionHoursAsync(
            _acquisitionHoursMonitorCancellation.Token);
    }

    /// <summary>
    /// Cancels and awaits the monitor, swallowing only OperationCanceledException, which
    /// PeriodicTimer.WaitForNextTickAsync throws on cancellation. Any other exception from the task
    /// propagates before the fields are cleared.
    /// </summary>
    private async Task StopAcquisitionHoursMonitorAsync()
    {
        if (_acquisitionHoursMonitorCancellation is null)
        {
            return;
        }
        await _acquisitionHoursMonitorCancellation.CancelAsync();
        if (_acquisitionHoursMonitorTask is not null)
        {
            try { await _acquisitionHoursMonitorTask; }
            catch (OperationCanceledException) { }
        }
        _acquisitionHoursMonitorCancellation.Dispose();
        _acquisitionHoursMonitorCancellation = null;
        _acquisitionHoursMonitorTask = null;
    }

    /// <summary>
    /// The first tick comes one interval after start, and the ticks follow _timeProvider. Ticks
    /// while disconnected are skipped. A failed reconciliation is recorded as an Error diagnostic
    /// and the loop keeps running, while cancellation ends it.
    /// </summary>
    private async Task MonitorAcquisitionHoursAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(AcquisitionHoursCheckInterval, _timeProvider);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            if (Session.State != BrokerConnectionState.Connected)
            {
                continue;
            }
            try
            {
                await ReconcileAcquisitionHoursAsync(null, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = _timeProvider.GetUtcNow(),
                    Severity = BrokerDiagnosticSeverity.Error,
                    Kind = BrokerDiagnosticKind.Subscription,
                    Source = "acquisition-hours",
                    Message = $"Acquisition hours reconciliation failed: {exception.Message}"
                }, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Brings each watchlist instrument's subscription and feeds in line with its acquisition-hours
    /// plan for the current time; onlyKeys limits the pass, and null means all. The connection
    /// check is repeated inside _acquisitionHoursGate because the session can change during the
    /// wait. This gate is held while _tradeDepthGate is awaited below, so code taking the two in
    /// the other order could deadlock.
    /// </summary>
    internal async Task ReconcileAcquisitionHoursAsync(
        IReadOnlyCollection<string>? onlyKeys,
        CancellationToken cancellationToken)
    {
        await _acquisitionHoursGate.WaitAsync(cancellationToken);
        try
        {
            if (Session.State != BrokerConnectionState.Connected)
            {
                return;
            }
            var now = _timeProvider.GetUtcNow();
            // Contract schedules that need a refresh are looked up again from the broker,
            // but only periodically so the acquisition monitor does not turn identity
            // enrichment into sustained broker traffic.
            var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
            foreach (var original in watchlist)
            {
                // Keys missing from the watchlist are never visited, even when listed in onlyKeys.
                if (onlyKeys is not null && !onlyKeys.Contains(original.StableKey))
                {
                    continue;
                }

                var instrument = original;
                // The refresh is throttled per key. It runs only when the schedule needs it and
                // either no attempt is recorded or the last attempt is at least
                // AcquisitionScheduleRefreshRetryInterval old.
                if (NeedsContractScheduleRefresh(instrument, now)
                    && (!_acquisitionScheduleRefreshAttempts.TryGetValue(
                            instrument.StableKey,
                            out var lastAttempt)
                        || now - lastAttempt >= AcquisitionScheduleRefreshRetryInterval))
                {
                    // A failed lookup is retained as freshly attempted, so repeated
                    // monitor ticks do not turn into a repeated pacing storm.
                    _acquisitionScheduleRefreshAttempts[instrument.StableKey] = now;
                    instrument = await RefreshContractDetailsIfNeededAsync(
                        instrument,
                        cancellationToken);
                }
                // Preferences and runtime state are looked up by the original StableKey, even when
                // the refresh returned a different instrument.
                var preferences = await _workspace.LoadPreferencesAsync(original.StableKey, cancellationToken);
                var plan = InstrumentAcquisitionHours.ResolveFeeds(
                    instrument,
                    preferences.Feeds,
                    now);
                var wasSubscribed = _runtime.GetState(original.StableKey)?.IsSubscribed == true;
                // When the refresh changed the instrument, the runtime takes the new one, keeping
                // the current subscribed flag and skipping the prestream limit.
                if (instrument != original)
                {
                    _runtime.EnsureInstrument(
                        instrument,
                        preferences,
                        wasSubscribed,
                        enforcePrestreamLimit: false);
                }
                // Three cases apply. Quotes off while subscribed leads to an unsubscribe, and
                // quotes on while unsubscribed leads to a subscribe. Still subscribed with no
                // cached plan, or one that differs, leads to applying the feed changes. The first
                // two cases leave _acquisitionFeedPlans untouched here.
                if (!plan.QuotesEnabled && wasSubscribed)
                {
                    await UnsubscribeAsync(original.StableKey, cancellationToken);
                }
                else if (plan.QuotesEnabled && !wasSubscribed)
                {
                    await SubscribeAsync(instrument, cancellationToken);
                }
                else if (wasSubscribed
                        && (!_acquisitionFeedPlans.TryGetValue(original.StableKey, out var prior)
                            || prior != plan))
                {
                    // Feed changes share _tradeDepthGate with depth visibility, so these two paths
                    // do not change broker feeds at the same time. The plan is cached only after
                    // ApplyAcquisitionFeedsAsync returns, so a throw keeps the old plan and the
                    // next pass tries again.
                    await _tradeDepthGate.WaitAsync(cancellationToken);
                    try
                    {
                        await ApplyAcquisitionFeedsAsync(original.StableKey, plan, cancellationToken);
                        _acquisitionFeedPlans[original.StableKey] = plan;
                    }
                    finally
                    {
                        _tradeDepthGate.Release();
                    }
                }
            }
        }
        finally
        {
            _acquisitionHoursGate.Release();
        }
    }

    /// <summary>
    /// Applies only the parts of the plan that differ from the cached previous plan. Bar results
    /// are persisted, and a bar failure thrown by the broker propagates to the caller. A precision
    /// failure other than cancellation is absorbed: it marks the Bars capability Unsupported in the
    /// runtime and records an Error diagnostic.
    /// </summary>
    private async Task ApplyAcquisitionFeedsAsync(
        string key,
        InstrumentAcquisitionFeedPlan plan,
        CancellationToken token)
    {
        _acquisitionFeedPlans.TryGetValue(key, out var previous);
        // With no cached plan, previous?.BarsEnabled is null, which compares unequal to either
        // bool, so the first plan always sets bars.
        if (previous?.BarsEnabled != plan.BarsEnabled)
        {
            _runtime.SetAcquisitionBarFeedsRequested(key, plan.BarsEnabled);
            var barResult = await _broker.SetRealtimeBarsEnabledAsync(key, plan.BarsEnabled, token);
            if (barResult is not null)
            {
                await PersistSubscriptionResultAsync(new BrokerSubscriptionResult
                {
                    InstrumentKey = key,
                    Feeds = [barResult]
                }, token);
            }
        }
        // Likewise, null == bool is false here, so the first plan always sends precision.
        if (previous?.PrecisionEnabled == plan.PrecisionEnabled)
        {
            return;
        }
        try
        {
            await _broker.SetTransactionPrecisionAsync(key, plan.PrecisionEnabled, token);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _runtime.ApplyBrokerCapability(new BrokerFeedCapability
            {
                InstrumentKey = key,
                Feed = BrokerFeedKind.Bars,
                State = InstrumentFeedStateKind.Unsupported,
                Message = error.Message,
                LastObservedUtc = _timeProvider.GetUtcNow()
            });
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                InstrumentKey = key,
                TimestampUtc = _timeProvider.GetUtcNow(),
                Severity = BrokerDiagnosticSeverity.Error,
                Kind = BrokerDiagnosticKind.Subscription,
                Source = "tape",
                Message = $"Precision could not change with acquisition hours: {error.Message}"
            }, token);
        }
    }

    /// <summary>
    /// Follows the same start pattern as the acquisition-hours monitor, with its own cancellation
    /// source and task.
    /// </summary>
    private void StartIntradayBackfillMonitor()
    {
        if (_intradayBackfillMonitorTask is not null && !_intradayBackfillMonitorTask.IsCompleted)
        {
            return;
        }
        _intradayBackfillMonitorCancellation = new CancellationTokenSource();
        _intradayBackfillMonitorTask = MonitorIntradayBackfillAsync(
            _intradayBackfillMonitorCancellation.Token);
    }

    /// <summary>
    /// Follows the same stop pattern as the acquisition-hours monitor: cancel, await, swallow only
    /// cancellation, then dispose and clear.
    /// </summary>
    private async Task StopIntradayBackfillMonitorAsync()
    {
        if (_intradayBackfillMonitorCancellation is null)
        {
            return;
        }
        await _intradayBackfillMonitorCancellation.CancelAsync();
        if (_intradayBackfillMonitorTask is not null)
        {
            try { await _intradayBackfillMonitorTask; } catch (OperationCanceledException) { }
        }
        _intradayBackfillMonitorCancellation.Dispose();
        _intradayBackfillMonitorCancellation = null;
        _intradayBackfillMonitorTask = null;
    }

    /// <summary>
    /// Each connected tick first expires delayed broker transaction catch-ups. It then either
    /// advances startup intraday history or applies the retained bar boundary, never both in one
    /// tick.
    /// </summary>
    private async Task MonitorIntradayBackfillAsync(CancellationToken cancellationToken)
    {
        // Intentionally no startup tick.  The candidate timer a few seconds after startup
        // combines the two guarded snapshot and startup schedulers and avoids racing them.
        using var timer = new PeriodicTimer(IntradayBarBackfillCheckInterval, _timeProvider);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            if (Session.State != BrokerConnectionState.Connected)
            {
                continue;
            }
            // A retained account still acquiring first-session history has deliberately
            // deferred transaction reconciliation and stream replays.  Keep this cheap
            // cutover check separate from replay: a bounded set may graduate without
            // making that incomplete account eligible for retrospective transactions,
            // and never grants broader filter authority.
            _ = await ExpireDelayedCoreTransactionCatchUpsAsync(onlyBroker: true, cancellationToken);
            // While startup comparability is required, a replay is tried first. If that does not
            // clear the requirement, the startup instruments are backfilled and startup history is
            // marked complete with the current time. The tick then ends without the boundary step.
            if (_startupCatchUp.RequiresIntradayComparability)
            {
                _ = await BeginStartupIntradayReplayAsync(cancellationToken);
                if (_startupCatchUp.RequiresIntradayComparability)
                {
                    // Standard session plus visited contract days, on the same global lane and
                    // single page. Startup completion is encoded in the legacy result shape.
                    await BackfillIntradayRealtimeBarsAsync(
                        _startupCatchUp.Instruments.Values.ToArray(),
                        cancellationToken);
                    _ = _startupCatchUp.CompleteStartupIntradayHistory(_timeProvider.GetUtcNow());
                }
                continue;
            }
            // Reached only once startup comparability is no longer required.
            await ApplyRetainedBarBoundaryAsync(retryExcludingCurrentWindow: true, cancellationToken);
        }
    }

    /// <summary>
    /// Follows the same start pattern as the other monitors.
    /// </summary>
    private void StartFuturesRolloverMonitor()
    {
        if (_futuresRolloverMonitorTask is not null && !_futuresRolloverMonitorTask.IsCompleted)
        {
            return;
        }
        _futuresRolloverMonitorCancellation = new CancellationTokenSource();
        _futuresRolloverMonitorTask = MonitorFuturesRolloverAsync(_futuresRolloverMonitorCancellation.Token);
    }

    /// <summary>
    /// Follows the same stop pattern as the other monitors.
    /// </summary>
    private async Task StopFuturesRolloverMonitorAsync()
    {
        if (_futuresRolloverMonitorCancellation is null)
        {
            return;
        }
        await _futuresRolloverMonitorCancellation.CancelAsync();
        if (_futuresRolloverMonitorTask is not null)
        {
            try { await _futuresRolloverMonitorTask; } catch (OperationCanceledException) { }
        }
        _futuresRolloverMonitorCancellation.Dispose();
        _futuresRolloverMonitorCancellation = null;
        _futuresRolloverMonitorTask = null;
    }

    /// <summary>
    /// Runs the rollover whenever the workspace date differs from _lastFuturesRolloverDate, which
    /// is set only after RunAsync returns. The connection check reads _broker.Snapshot rather than
    /// Session. An exception from the rollover is not caught in this loop and ends the monitor
    /// task.
    /// </summary>
    private async Task MonitorFuturesRolloverAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(FuturesRolloverCheckInterval, _timeProvider);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            if (_broker.Snapshot.State != BrokerConnectionState.Connected)
            {
                continue;
            }
            var today = ResolveWorkspaceDate();
            if (_lastFuturesRolloverDate != today)
            {
                await RunFuturesRolloverCoreAsync(resubscribeReplacements: true, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Serialized by _futuresRolloverGate, which is taken before the try, so a cancelled wait
    /// leaves the rollover state untouched. During the run, _rolloverState holds the next revision
    /// with its second argument true, and finally republishes the same revision with false.
    /// Example: at Revision 4 it publishes (5, true) during the run and (5, false) afterwards,
    /// whether the run returned, changed nothing or threw.
    /// </summary>
    private async Task RunFuturesRolloverCoreAsync(
        bool resubscribeReplacements,
        CancellationToken cancellationToken)
    {
        await _futuresRolloverGate.WaitAsync(cancellationToken);
        var revision = RolloverState.Revision + 1;
        Volatile.Write(ref _rolloverState, new WorkspaceRolloverState(revision, true));
        try
        {
            var result = await _futuresRollover.RunAsync(cancellationToken);
            LastFuturesRollover = result;
            _lastFuturesRolloverDate = ResolveWorkspaceDate();
            // When replacements are not wanted or nothing changed, only the result and the date
            // are stored; finally still runs.
            if (!resubscribeReplacements || !result.Changed)
            {
                return;
            }
            // Each old contract is unsubscribed at the broker before its replacement is
            // subscribed, one pair at a time.
            foreach (var replacement in result.Replacements)
            {
                await _broker.UnsubscribeAsync(replacement.OldInstrument.StableKey, cancellationToken);
                await SubscribeAsync(replacement.NewInstrument, cancellationToken);
            }
            // Detached benchmark charts retain the immutable relation which defines their
            // series.  A front-contract rollover must therefore republish the complete
            // relation and its scalar projections too.
            var layout = await _workspace.LoadLayoutAsync(cancellationToken);
            var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
            await ApplyBenchmarkRelationsAsync(layout, watchlist, cancellationToken);
        }
        finally
        {
            Volatile.Write(
                ref _rolloverState,
                new WorkspaceRolloverState(revision, false));
            _ = _futuresRolloverGate.Release();
        }
    }

    /// <summary>
    /// Uses the default workspace zone. Example: 23:30 UTC in a zone at UTC+2 is 01:30 local, so
    /// the date advances two hours before UTC midnight.
    /// </summary>
    private DateOnly ResolveWorkspaceDate()
    {
        var zone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_timeProvider.GetUtcNow(), zone).Date);
    }

    /// <summary>
    /// With no window, it returns an already-completed task holding an empty list and does not
    /// touch the archive. Otherwise it loads "1 min" archived bars for the window, capped at
    /// StartupArchiveReplayMaxBars, passing reader through.
    /// </summary>
    private Task<IReadOnlyList<HistoricalBarSnapshot>> LoadRecentHistoricalBarsForStartupAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken,
        IMarketDataArchiveReader? reader = null)
    {
        var window = ResolveStartupIntradayArchiveWindow();
        return window is null
            ? Task.FromResult<IReadOnlyList<HistoricalBarSnapshot>>([])
            : LoadArchivedHistoricalBarsAsync(
                instrument,
                window.Value.FromUtc,
                window.Value.ToUtc,
                "1 min",
                StartupArchiveReplayMaxBars,
                cancellationToken,
                reader);
    }

    /// <summary>
    /// Returns null on a workspace-local Saturday or Sunday, or at or after
    /// StartupArchiveReplayCutoff in local time. Otherwise the window runs from local midnight of
    /// the workspace date, expressed in UTC, up to now.
    /// </summary>
    private StartupIntradayArchiveWindow? ResolveStartupIntradayArchiveWindow()
    {
        var workspaceZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
        var nowUtc = _timeProvider.GetUtcNow();
        var local = TimeZoneInfo.ConvertTime(nowUtc, workspaceZone);
        var workspaceDate = DateOnly.FromDateTime(local.Date);
        if (local.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
            || TimeOnly.FromDateTime(local.DateTime) >= StartupArchiveReplayCutoff)
        {
            return null;
        }
        // The Unspecified kind lets ConvertTimeToUtc treat the value as workspace-zone time,
        // whereas a Local or Utc kind that does not match the zone makes it throw. Example: in a
        // zone at UTC-5, local midnight becomes 05:00 UTC. At 15:00 UTC (10:00 local), assuming
        // that is before the cutoff, the window is 05:00 to 15:00 UTC.
        var localStartOfDay = DateTime.SpecifyKind(
            workspaceDate.ToDateTime(TimeOnly.MinValue),
            DateTimeKind.Unspecified);
        var fromUtc = new DateTimeOffset(
            TimeZoneInfo.ConvertTimeToUtc(localStartOfDay, workspaceZone));
        return new StartupIntradayArchiveWindow(workspaceDate, fromUtc, nowUtc);
    }
}
