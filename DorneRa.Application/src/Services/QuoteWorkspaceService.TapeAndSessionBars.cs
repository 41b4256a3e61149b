/*
 * Handles the market-data side of the quote workspace: storing per-feed capability results from
 * broker subscriptions, confirming recent live trade prints, recovering recent transactions from
 * historical ticks, and loading the current session's realtime bars into the runtime state. Live
 * prints go through ObserveUnconfirmedTransaction, which queues them per instrument under
 * _liveTapeGate and starts one background monitor that calls RefreshUnconfirmedTransactionsAsync
 * every second until _transactionRecoveryLifetime is cancelled. Session bars are loaded under
 * _sessionBarsGate, and _loadedBars records which session span each instrument already holds, so
 * CoversLoadedBars can answer reads without another load.
 */
using System.Diagnostics;
using DorneRa.Application.Coordinators;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    /// <summary>
    /// Saves feeds one at a time, in the order they arrive; a feed whose classification is null is
    /// skipped and leaves any stored capability unchanged. Each saved entry is stamped with the
    /// current wall-clock time.
    /// </summary>
    private async ValueTask PersistSubscriptionResultAsync(BrokerSubscriptionResult result, CancellationToken cancellationToken)
    {
        foreach (var feed in result.Feeds)
        {
            var state = BrokerCapabilityClassifier.ClassifySubscriptionResult(feed);
            if (state is null) continue;
            await _workspace.SaveBrokerCapabilityAsync(new BrokerFeedCapability
            {
                InstrumentKey = result.InstrumentKey,
                Feed = feed.Feed,
                State = state.Value,
                RequestId = feed.RequestId,
                ErrorCode = feed.ErrorCode,
                Message = feed.Message,
                LastObservedUtc = DateTimeOffset.UtcNow
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Writes one Warning event for each feed the broker skipped, carrying the broker's message.
    /// Feeds in any other state are not recorded here.
    /// </summary>
    private async ValueTask RecordSkippedFeedDiagnosticsAsync(
        BrokerSubscriptionResult result,
        CancellationToken cancellationToken)
    {
        foreach (var feed in result.Feeds.Where(feed => feed.State == BrokerFeedSubscriptionState.Skipped))
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Subscription,
                Source = ToDiagnosticSource(feed.Feed),
                InstrumentKey = result.InstrumentKey,
                Message = feed.Message
            }, cancellationToken);
    }

    /// <summary>
    /// Feed kinds with no case of their own get the generic "broker" label.
    /// </summary>
    private static string ToDiagnosticSource(BrokerFeedKind feed) => feed switch
    {
        BrokerFeedKind.Quote => "quote",
        BrokerFeedKind.Bars => "bars",
        BrokerFeedKind.Tape => "tape",
        BrokerFeedKind.Depth => "depth",
        _ => "broker"
    };

    private void ObserveUnconfirmedTransaction(TradePrint trade)
    {
        // Only positive, price-eligible prints from the Last or RtTradeVolume sources are queued
        // for confirmation.
        if (trade.Source is not (MarketTradeSource.Last or MarketTradeSource.RtTradeVolume)
            || TradePricePolicy.Eligibility(trade) != TradePriceEligibility.Eligible
            || trade.Price <= 0m
            || trade.Size <= 0m)
            return;

        var now = _timeProvider.GetUtcNow();
        // A print must be at most 30 seconds old and at most 5 seconds ahead of the local clock.
        // The instrument must also be in a state where tape confirmation applies.
        if (trade.TimestampUtc < now.AddSeconds(-30)
            || trade.TimestampUtc > now.AddSeconds(5)
            || !CanConfirmTape(_runtime.GetState(trade.InstrumentKey)))
            return;

        lock (_liveTapeGate)
        {
            // Once recovery is shutting down, no new pending entries are made and the worker is
            // not restarted.
            if (_transactionRecoveryLifetime.IsCancellationRequested) return;
            if (!_liveTapePending.TryGetValue(trade.InstrumentKey, out var pending))
            {
                // A new entry becomes due in 2 seconds. If the last attempt plus
                // LiveTapeRetryDelay is later than that, the due time moves to it: with a
                // 10-second delay and an attempt 3 seconds ago, it is due in 7 seconds.
                var dueUtc = now.AddSeconds(2);
                if (_liveTapeAttempts.TryGetValue(trade.InstrumentKey, out var attemptedUtc)
                    && attemptedUtc + LiveTapeRetryDelay > dueUtc)
                    dueUtc = attemptedUtc + LiveTapeRetryDelay;
                _liveTapePending[trade.InstrumentKey] = pending = new PendingTapeConfirmation(dueUtc);
            }

            // Duplicate prints of the same execution are collapsed. Past 64 targets, the oldest
            // one is dropped.
            if (!pending.Targets.Any(target => SameTapeExecution(target, trade)))
                pending.Targets.Add(trade);
            if (pending.Targets.Count > 64)
                pending.Targets.RemoveAt(0);
            // This check runs inside the lock, so at most one monitor task is started at a time.
            if (_liveTapeWorker.IsCompleted)
                _liveTapeWorker = Task.Run(MonitorLiveTapeAsync);
        }
    }

    /// <summary>
    /// A null state, or an instrument that is not subscribed, returns false. Confirmation only
    /// applies to stocks and futures whose tape is visible in Trades mode while transaction
    /// precision is switched off.
    /// </summary>
    private static bool CanConfirmTape(InstrumentRuntimeState? state)
        => state is { IsSubscribed: true }
           && state.Instrument.SecurityType is "STK" or "FUT"
           && state.Preferences.Tape.Visible
           && state.Preferences.Tape.DisplayMode == QuoteTapeDisplayMode.Trades
           && !state.Preferences.Feeds.TransactionPrecisionEnabled;

    /// <summary>
    /// Price and size must match exactly. The timestamps must also match exactly, unless either
    /// side comes from historical ticks; then up to 1 second apart is allowed. For example,
    /// 10:00:00.4 against a historical 10:00:01.2 counts as the same execution.
    /// </summary>
    private static bool SameTapeExecution(TradePrint left, TradePrint right)
        => left.Price == right.Price
           && left.Size == right.Size
           && (left.TimestampUtc == right.TimestampUtc
               || (left.Source == MarketTradeSource.HistoricalTicks || right.Source == MarketTradeSource.HistoricalTicks)
                  && (left.TimestampUtc - right.TimestampUtc).Duration() <= TimeSpan.FromSeconds(1));

    /// <summary>
    /// A historical match counts only when it was received at or after the signal. If the
    /// historical print has no receipt time but the signal does, the lifted comparison is false and
    /// the signal stays unconfirmed.
    /// </summary>
    private static bool AlreadyConfirmed(TradePrint signal, TradePrint confirmed)
        => SameTapeExecution(signal, confirmed)
           && (confirmed.Source != MarketTradeSource.HistoricalTicks
               || signal.ReceivedAtUtc is null
               || confirmed.ReceivedAtUtc >= signal.ReceivedAtUtc);

    /// <summary>
    /// A quote LastSize of zero or less is treated as unknown, so only the price is compared then.
    /// The last-trade time falls back from LastTradeTimestampUtc to QuoteFreshness.LastAt to the
    /// quote timestamp, and must lie within 2 seconds of the print.
    /// </summary>
    private static bool MatchesIbLast(TradePrint signal, QuoteTick? quote)
    {
        if (quote is not { Last: > 0m, LastSource: QuoteLastSource.IbLast or QuoteLastSource.IbDelayedLast }
            || signal.Price != quote.Last
            || quote.LastSize > 0m && signal.Size != quote.LastSize)
            return false;

        var lastAt = quote.LastTradeTimestampUtc ?? QuoteFreshness.LastAt(quote) ?? quote.TimestampUtc;
        return (lastAt - signal.TimestampUtc).Duration() <= TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// RtTradeVolume prints always qualify. Other prints qualify when there is no positive IB last
    /// price to check against; when there is one, they must agree with it.
    /// </summary>
    private static bool ShouldConfirmSignal(TradePrint signal, QuoteTick? quote)
        => signal.Source == MarketTradeSource.RtTradeVolume
           || quote is not { Last: > 0m, LastSource: QuoteLastSource.IbLast or QuoteLastSource.IbDelayedLast }
           || MatchesIbLast(signal, quote);

    /// <summary>
    /// Runs until the recovery lifetime is cancelled; the loop does not stop when nothing is
    /// pending. The timer uses _timeProvider, so tests can drive the ticks.
    /// </summary>
    private async Task MonitorLiveTapeAsync()
    {
        var token = _transactionRecoveryLifetime.Token;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _timeProvider);
            while (await timer.WaitForNextTickAsync(token))
                await RefreshUnconfirmedTransactionsAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Links the caller's token with the recovery lifetime. The call returns at once when the
    /// broker is not connected or another refresh already holds the gate; the zero timeout means it
    /// never waits for the gate.
    /// </summary>
    public async Task RefreshRecentTransactionsAsync(CancellationToken token = default)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _transactionRecoveryLifetime.Token);
        token = lifetime.Token;
        if (Session.State != BrokerConnectionState.Connected || !await _transactionRecoveryGate.WaitAsync(0, token))
            return;

        try
        {
            var now = _timeProvider.GetUtcNow();
            foreach (var state in _runtime.Snapshot())
            {
                // Only stocks and futures whose tape is visible in Trades mode are recovered.
                if (!state.Preferences.Tape.Visible
                    || state.Preferences.Tape.DisplayMode != QuoteTapeDisplayMode.Trades
                    || state.Instrument.SecurityType is not ("STK" or "FUT"))
                    continue;

                var windows = IntradayRealtimeBarBackfillPlanner.RecoveryWindows(state.Instrument, now, state.Preferences.Feeds);
                if (windows.Count == 0) continue;
                var from = windows.Min(w => w.Item1);
                var to = windows.Max(w => w.Item2);
                // Instruments with no volume-bearing bar inside the recovery span and an empty
                // tape are skipped.
                if (!state.Bars.Any(b => b.Volume > 0 && b.TimestampUtc >= from && b.TimestampUtc < to)
                    && state.Tape.Count == 0)
                    continue;

                var key = state.Instrument.StableKey;
                var extended = state.Preferences.Feeds.ExtendedSessionEnabled;
                // Each instrument is retried at most once every 5 minutes, unless its
                // extended-session setting has changed. The attempt is recorded before the fetch,
                // so a failed attempt also waits out the 5 minutes.
                if (_recentTapeAttempts.TryGetValue(key, out var attempt)
                    && attempt.ExtendedSession == extended
                    && now - attempt.At < TimeSpan.FromMinutes(5))
                    continue;
                _recentTapeAttempts[key] = (now, extended);

                try
                {
                    using (new HistoryRetrievalScope(_runtime, key))
                    {
                        // Asks for trades in UTC ending one second before the end of the span.
                        // Regular trading hours are used unless extended sessions are enabled.
                        var batch = await _broker.BackfillHistoricalTicksAsync(state.Instrument, new HistoricalTicksBackfillRequest
                        {
                            InstrumentKey = key,
                            EndTimestampUtc = to.AddSeconds(-1),
                            TimeZoneId = "UTC",
                            WhatToShow = "Trades",
                            UseRegularTradingHours = !extended,
                            Reason = "recent-transactions"
                        }, token);
                        // If the session-hours setting changed during the fetch, the
                        // OperationCanceledException this raises does not pass the cancellation
                        // filter below, because the token is not cancelled. It is logged as an
                        // error and the loop moves on.
                        EnsureAcquisitionHoursUnchanged(key, state.Preferences.Feeds);

                        // Keeps only ticks inside one of the half-open recovery windows, so gaps
                        // between windows are dropped.
                        var trades = batch.Trades
                            .Where(t => windows.Any(w => t.TimestampUtc >= w.Item1 && t.TimestampUtc < w.Item2))
                            .ToArray();
                        var events = trades.Select(t => new ReplayEvent
                        {
                            InstrumentKey = key,
                            Kind = ReplayEventKind.TradePrint,
                            AvailableAtUtc = now,
                            IsContext = true,
                            Trade = t
                        }).ToList();
                        // Candles start at the beginning of the span when the batch holds fewer
                        // than 1000 ticks or none were kept. Otherwise they start at the earliest
                        // kept trade.
                        var candlesFrom = batch.Trades.Count < 1000 || trades.Length == 0
                            ? from
                            : trades.Min(t => t.TimestampUtc);
                        events.AddRange(ObservedTradeCandles.FromHistorical(trades, candlesFrom, to).Select(b => new ReplayEvent
                        {
                            InstrumentKey = key,
                            Kind = ReplayEventKind.RealtimeBar,
                            AvailableAtUtc = now,
                            IsContext = true,
                            Bar = b
                        }));
                        await RestoreSessionEventsAsync(events, token);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    // The failure is recorded per instrument and the remaining instruments are
                    // still processed; only cancellation of the linked token ends the whole
                    // refresh.
                    await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
                    {
                        InstrumentKey = key,
                        TimestampUtc = now,
                        Severity = BrokerDiagnosticSeverity.Error,
                        Kind = BrokerDiagnosticKind.MarketData,
                        Source = "recent-transactions",
                        Message = "Recent transactions remain incomplete: " + exception.Message
                    }, token);
                }
            }
        }
        finally { _transactionRecoveryGate.Release(); }
    }

    private void EnsureAcquisitionHoursUnchanged(string key, QuoteFeedPreferences captured)
    {
        // A missing runtime state also throws, because null never equals the captured flag.
        if (_runtime.GetState(key)?.Preferences.Feeds.ExtendedSessionEnabled != captured.ExtendedSessionEnabled)
            throw new OperationCanceledException("Acquisition hours changed; restart recovery for the selected period.");
    }

    /// <summary>
    /// When this is set and the instrument has a positive ConId, session bars are read through it
    /// instead of through the archive merge.
    /// </summary>
    public DorneRa.Application.Abstractions.ISessionMarketCloud? SessionBarCache { get; set; }

    public async Task<IReadOnlyList<RealtimeBarSnapshot>> LoadSessionBarsAsync(
        ResolvedInstrument instrument,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int maxBars,
        CancellationToken cancellationToken = default)
    {
        // If the requested span cannot be served from the loaded session, the archive is read
        // directly instead.
        if (maxBars <= 0) return [];
        if (!await EnsureBarsForAnchorAsync(instrument, fromUtc, toUtc, cancellationToken))
            return await LoadArchivedRealtimeBarsAsync(instrument, fromUtc, toUtc, maxBars, cancellationToken);

        // SessionBars reverses the runtime order, and TakeLast then keeps the final maxBars of
        // that sequence.
        return SessionBars(instrument.StableKey, fromUtc, toUtc).TakeLast(maxBars).ToArray();
    }

    /// <summary>
    /// Returns null rather than an empty list when the span is not loaded, so callers can tell "not
    /// loaded" apart from "no bars".
    /// </summary>
    public IReadOnlyList<RealtimeBarSnapshot>? TryReadLoadedSessionBars(
        ResolvedInstrument instrument,
        DateTimeOffset from,
        DateTimeOffset to) => CoversLoadedBars(instrument, from, to) ? SessionBars(instrument.StableKey, from, to) : null;

    /// <summary>
    /// Uses a half-open range. A missing runtime state yields an empty array.
    /// </summary>
    private IReadOnlyList<RealtimeBarSnapshot> SessionBars(string key, DateTimeOffset from, DateTimeOffset to)
        => _runtime.GetState(key)?.Bars
            .Where(b => b.TimestampUtc >= from && b.TimestampUtc < to)
            .Reverse()
            .ToArray()
           ?? [];

    /// <summary>
    /// The loaded span must belong to the current session, start no later than the request, and be
    /// for the same ConId. The request may end at most 5 seconds past now.
    /// </summary>
    private bool CoversLoadedBars(ResolvedInstrument instrument, DateTimeOffset from, DateTimeOffset to)
        => _loadedBars.TryGetValue(instrument.StableKey, out var load)
           && load.IsSameSession(DescribeSession(instrument))
           && from >= load.From
           && to <= _timeProvider.GetUtcNow().AddSeconds(5)
           && _runtime.GetState(instrument.StableKey)?.Instrument.ConId == instrument.ConId;

    /// <summary>Never silently switches a visible live chart into historical/RTH mode.</summary>
    private async Task<bool> EnsureBarsForAnchorAsync(
        ResolvedInstrument instrument,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token)
    {
        // Loading is attempted only for a known instrument whose request lies inside the current
        // session and not in the future; coverage is checked again after the load.
        if (CoversLoadedBars(instrument, from, to)) return true;
        if (_runtime.GetState(instrument.StableKey) is null
            || from < DescribeSession(instrument).From
            || to > _timeProvider.GetUtcNow().AddSeconds(5))
            return false;

        await EnsureSessionBarsAsync(instrument, token);
        return CoversLoadedBars(instrument, from, to);
    }

    public bool ScheduleSessionBarRecovery(ResolvedInstrument instrument)
    {
        // Returns false, without scheduling anything, when no recovery service is set or the
        // instrument has no runtime state.
        if (SessionRecovery is not { } recovery
            || _runtime.GetState(instrument.StableKey) is not { } state)
            return false;
        recovery.Schedule(instrument, state.Preferences.Feeds);
        return true;
    }

    /// <summary>
    /// Refreshes the coordinator-owned 00:00-to-now realtime-bar buffer only when the
    /// local session date changes or the requested interval is not already covered.
    /// </summary>
    public Task EnsureSessionBarsAsync(ResolvedInstrument instrument, CancellationToken token)
        => EnsureSessionBarsAsync(instrument, token, null);

    private async Task EnsureSessionBarsAsync(
        ResolvedInstrument instrument,
        CancellationToken token,
        IMarketDataArchiveReader? reader)
    {
        // The public overload passes no reader and so uses the default archive reader. In that
        // case a cloud-backed store is flushed before it is read.
        var localArchiveOnly = reader is null;
        reader ??= _marketDataArchiveReader;
        var session = DescribeSession(instrument);
        // This fast check runs without the lock. It is repeated after the gate because another
        // load may have finished while this one waited.
        if (_loadedBars.TryGetValue(instrument.StableKey, out var loaded) && loaded.Includes(session)) return;
        if (localArchiveOnly && SessionBarCache is not null && _marketDataArchiveReader is IMarketDataArchiveStore liveCloud)
            await liveCloud.FlushAsync(token);

        var waiting = Stopwatch.GetTimestamp();
        await _sessionBarsGate.WaitAsync(token);
        // The lock wait is added to startup timing only when the timing belongs to this
        // instrument.
        var timing = _startupCardTiming.Value;
        if (timing is not null && timing.InstrumentKey == instrument.StableKey)
            timing.SessionBarsLockWaitMs += Stopwatch.GetElapsedTime(waiting).TotalMilliseconds;
        try
        {
            // A coalesced live tick and a concurrent repair may have queued behind this gate.
            session = DescribeSession(instrument);
            if (_loadedBars.TryGetValue(instrument.StableKey, out loaded) && loaded.Includes(session)) return;
            // When the same session is already partly loaded, only the earlier part up to the
            // loaded start is fetched: with the session starting at 00:00 and bars loaded from
            // 09:00, the fetch covers 00:00–09:00.
            var end = loaded?.IsSameSession(session) == true
                ? loaded.From
                : _timeProvider.GetUtcNow();

            if (SessionBarCache is { } cloud && instrument.ConId > 0)
            {
                await cloud.ReadLocalAsync(instrument, session.From, end, token);
            }
            else
            {
                var history = await LoadArchivedRealtimeBarsAsync(
                    instrument, session.From, end, 30000, reader, token);
                // Archived bars are reduced to one per timestamp, keeping the one with the highest
                // quality priority.
                var bars = history
                    .GroupBy(bar => bar.TimestampUtc)
                    .ToDictionary(group => group.Key, group => group.MaxBy(MarketBarQuality.Priority)!);
                if (reader is not null)
                {
                    // Restored bars are read for each UTC date from the session start through the
                    // end. They replace an archived bar only when MarketBarQuality.ShouldReplace
                    // agrees.
                    for (var date = DateOnly.FromDateTime(session.From.UtcDateTime);
                         date <= DateOnly.FromDateTime(end.UtcDateTime);
                         date = date.AddDays(1))
                    {
                        await foreach (var bar in reader.ReadRestoredRealtimeBarsAsync(date, instrument.StableKey, session.From, end, token))
                            if (!bars.TryGetValue(bar.TimestampUtc, out var previous)
                                || MarketBarQuality.ShouldReplace(previous, bar))
                                bars[bar.TimestampUtc] = bar;
                    }
                }
                _runtime.ApplyHistoricalRealtimeBars(bars.Values.ToArray());
            }
            // The session is marked loaded only after either path completes. If an exception is
            // thrown, nothing is recorded and the next call retries.
            _loadedBars[instrument.StableKey] = session;
        }
        finally { _sessionBarsGate.Release(); }
    }

    /// <summary>
    /// Returns true whenever a startup intraday archive window is configured. Otherwise it returns
    /// true once any window of either calendar day variant for today's display date has started.
    /// </summary>
    private bool ShouldWarmSession(ResolvedInstrument instrument)
    {
        if (ResolveStartupIntradayArchiveWindow() is not null) return true;

        var now = _timeProvider.GetUtcNow();
        var calendar = new InstrumentSessionCalendar(instrument);
        var date = calendar.DisplayDate(now);
        return calendar.Day(true, date).Windows.Concat(calendar.Day(false, date).Windows)
            .Any(window => window.StartUtc <= now);
    }
}
