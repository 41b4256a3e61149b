using System.Collections.Concurrent;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Live tape confirmation against IB historical ticks, the startup catch-up of deferred intraday
/// history, and the repair of live bars after the retained history page.
/// </summary>
public sealed partial class QuoteWorkspaceService
{
    private static readonly TimeSpan LiveTapeRetryDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LiveTapeDeferralLogInterval = TimeSpan.FromMinutes(1);
    private const int LiveTapeMaxAttempts = 3;

    /// <summary>
    /// One tick of the live tape worker: the due instrument that matters most (user instruments
    /// first, then prints matching IB's last, then the least recently tried) is checked against
    /// IB's historical ticks. Matching ticks are restored into the tape; unmatched prints are
    /// retried a few times, then dropped.
    /// </summary>
    private async Task RefreshUnconfirmedTransactionsAsync(CancellationToken token)
    {
        var now = _timeProvider.GetUtcNow();
        KeyValuePair<string, PendingTapeConfirmation>[] due;
        lock (_liveTapeGate)
            due = _liveTapePending.Where(pair => pair.Value.Due <= now).ToArray();
        if (due.Length == 0)
            return;
        var next = due
            .OrderBy(pair => IsSystemInstrument(pair.Key))
            .ThenByDescending(HasMatchingPendingTransaction)
            .ThenBy(PendingLastAccess)
            .First();
        var key = next.Key;
        var pending = next.Value;
        var state = _runtime.GetState(key);
        if (Session.State != BrokerConnectionState.Connected || !CanConfirmTape(state))
        {
            lock (_liveTapeGate)
                _liveTapePending.Remove(key);
            return;
        }
        // A retained account still acquiring its first session defers confirmations, and so does a
        // busy recovery gate; the deferral is logged at most once a minute.
        if (_startupCatchUp.RequiresIntradayComparability || !await _transactionRecoveryGate.WaitAsync(0, token))
        {
            bool log;
            lock (_liveTapeGate)
            {
                pending.Due = now + LiveTapeRetryDelay;
                log = pending.LastDeferralLog is null || now - pending.LastDeferralLog >= LiveTapeDeferralLogInterval;
                if (log) pending.LastDeferralLog = now;
            }
            if (log)
                await RecordTapeDiagnosticAsync(key, BrokerDiagnosticSeverity.Trace,
                    "Live transaction confirmation deferred behind history retrieval.", token);
            return;
        }
        try
        {
            TradePrint[] targets;
            lock (_liveTapeGate)
            {
                _liveTapeAttempts[key] = now;
                pending.Attempts++;
                targets = pending.Targets.Where(target => ShouldConfirmSignal(target, state!.Quote)).ToArray();
            }
            if (targets.Length == 0)
            {
                lock (_liveTapeGate)
                    _liveTapePending.Remove(key);
                return;
            }
            var batch = await _broker.BackfillHistoricalTicksAsync(state!.Instrument, new HistoricalTicksBackfillRequest
            {
                InstrumentKey = key,
                EndTimestampUtc = targets.Max(target => target.TimestampUtc).AddSeconds(1),
                TimeZoneId = "UTC",
                WhatToShow = "Trades",
                UseRegularTradingHours = !state.Preferences.Feeds.ExtendedSessionEnabled,
                Reason = "live-tape-confirmation"
            }, token);
            var confirmations = batch.Trades
                .Where(tick => targets.Any(target => AlreadyConfirmed(target, tick)))
                .ToArray();
            if (confirmations.Length > 0)
            {
                var available = _timeProvider.GetUtcNow();
                await RestoreSessionEventsAsync(confirmations.Select(tick => new ReplayEvent
                {
                    InstrumentKey = key,
                    Kind = ReplayEventKind.TradePrint,
                    AvailableAtUtc = available,
                    IsContext = true,
                    Trade = tick
                }).ToArray(), token);
            }
            int left;
            lock (_liveTapeGate)
            {
                pending.Targets.RemoveAll(target => confirmations.Any(tick => AlreadyConfirmed(target, tick)));
                left = pending.Targets.Count;
                if (left == 0 || pending.Attempts >= LiveTapeMaxAttempts)
                    _liveTapePending.Remove(key);
                else
                    pending.Due = now + LiveTapeRetryDelay;
            }
            if (left > 0 && pending.Attempts >= LiveTapeMaxAttempts)
                await RecordTapeDiagnosticAsync(key, BrokerDiagnosticSeverity.Warning,
                    $"{left} live transaction(s) not found in IB historical ticks after {LiveTapeMaxAttempts} attempts.", token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            lock (_liveTapeGate)
                pending.Due = now + LiveTapeRetryDelay;
            await RecordTapeDiagnosticAsync(key, BrokerDiagnosticSeverity.Error,
                "Live transaction confirmation failed: " + exception.Message, token);
        }
        finally
        {
            _transactionRecoveryGate.Release();
        }
    }

    private Task RecordTapeDiagnosticAsync(string key, BrokerDiagnosticSeverity severity, string message, CancellationToken token) =>
        _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            InstrumentKey = key,
            TimestampUtc = _timeProvider.GetUtcNow(),
            Severity = severity,
            Kind = BrokerDiagnosticKind.MarketData,
            Source = "tape",
            Message = message
        }, token);

    /// <summary>
    /// Drops pending confirmations deferred past the live window: a print older than the
    /// intraday check interval is no longer confirmed live. With onlyBroker, only prints the
    /// broker reported as last trades expire; bar-inferred prints wait for their bar. Returns the
    /// number of prints dropped.
    /// </summary>
    private async Task<int> ExpireDelayedCoreTransactionCatchUpsAsync(bool onlyBroker, CancellationToken cancellationToken)
    {
        var cutoff = _timeProvider.GetUtcNow() - IntradayBarBackfillCheckInterval;
        var expired = 0;
        lock (_liveTapeGate)
        {
            foreach (var (key, pending) in _liveTapePending.ToArray())
            {
                expired += pending.Targets.RemoveAll(target => target.TimestampUtc < cutoff
                    && (!onlyBroker || target.Source == MarketTradeSource.Last));
                if (pending.Targets.Count == 0)
                    _liveTapePending.Remove(key);
            }
        }
        if (expired > 0)
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = _timeProvider.GetUtcNow(),
                Severity = BrokerDiagnosticSeverity.Trace,
                Kind = BrokerDiagnosticKind.MarketData,
                Source = "tape",
                Message = $"{expired} deferred live transaction confirmation(s) expired."
            }, cancellationToken);
        return expired;
    }

    /// <summary>
    /// Replays today's archived one-minute bars of the catch-up instruments into the runtime. An
    /// instrument whose archive reaches the last check interval leaves the catch-up, so the broker
    /// backfill is asked only for the others. Returns the number of instruments replayed.
    /// </summary>
    private async Task<int> BeginStartupIntradayReplayAsync(CancellationToken cancellationToken)
    {
        var window = ResolveStartupIntradayArchiveWindow();
        if (window is null)
            return 0;
        var replayed = 0;
        foreach (var instrument in _startupCatchUp.Instruments.Values.ToArray())
        {
            if (_runtime.GetState(instrument.StableKey) is null)
            {
                _startupCatchUp.Instruments.TryRemove(instrument.StableKey, out _);
                continue;
            }
            var bars = await LoadRecentHistoricalBarsForStartupAsync(instrument, cancellationToken);
            if (bars.Count == 0)
                continue;
            _runtime.ApplyHistoricalBars(bars.TakeLast(StartupArchiveReplayMaxBars).ToArray());
            replayed++;
            if (bars[^1].TimestampUtc >= window.Value.ToUtc - IntradayBarBackfillCheckInterval)
                _startupCatchUp.Instruments.TryRemove(instrument.StableKey, out _);
        }
        return replayed;
    }

    /// <summary>
    /// Repairs the live bars after the retained history page: for each subscribed instrument whose
    /// retained page was received, the part of today's session window after its last bar is
    /// checked against the archive and the missing bars are requested. With
    /// retryExcludingCurrentWindow the still-forming minute is left to the live feed.
    /// </summary>
    private async Task ApplyRetainedBarBoundaryAsync(bool retryExcludingCurrentWindow, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        foreach (var state in _runtime.Snapshot().Where(state => state.IsSubscribed && !state.IsSystemInstrument))
        {
            var retained = _liveTape.Latest(state.Instrument.StableKey);
            if (retained is not { Status: HistoricalDataRequestStatus.Received }
                || !IntradayRealtimeBarBackfillPlanner.TryResolveWindow(state.Instrument, now, out var window, state.Preferences.Feeds))
                continue;
            var boundary = retained.Bars[^1].TimestampUtc;
            var end = retryExcludingCurrentWindow
                ? new DateTimeOffset(window.EndUtc.Ticks - window.EndUtc.Ticks % TimeSpan.TicksPerMinute, TimeSpan.Zero)
                : window.EndUtc;
            var start = boundary > window.StartUtc ? boundary : window.StartUtc;
            if (end <= start)
                continue;
            var repair = window with { StartUtc = start, EndUtc = end };
            var archived = await LoadArchivedRealtimeBarsAsync(
                state.Instrument, start, end, IntradayBackfillArchiveScanMaxBars, cancellationToken);
            var request = IntradayRealtimeBarBackfillPlanner.Plan(state.Instrument, repair, archived);
            if (request is null)
                continue;
            try
            {
                await _broker.BackfillHistoricalRealtimeBarsAsync(state.Instrument, request, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
                {
                    InstrumentKey = state.Instrument.StableKey,
                    TimestampUtc = now,
                    Severity = BrokerDiagnosticSeverity.Warning,
                    Kind = BrokerDiagnosticKind.MarketData,
                    Source = "historical-backfill",
                    Message = $"Bars after the retained history ({FormatRequestWindow(request)}) remain incomplete: {exception.Message}"
                }, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Instruments subscribed at startup without their history. Comparability is required until
    /// every one has been replayed or backfilled and the startup history is marked complete.
    /// </summary>
    private sealed class StartupCatchUp
    {
        private long _completedTicks;

        public ConcurrentDictionary<string, ResolvedInstrument> Instruments { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool RequiresIntradayComparability => Interlocked.Read(ref _completedTicks) == 0 && !Instruments.IsEmpty;

        public void Add(ResolvedInstrument instrument)
        {
            Instruments[instrument.StableKey] = instrument;
            Interlocked.Exchange(ref _completedTicks, 0);
        }

        /// <summary>False when the startup history was already complete.</summary>
        public bool CompleteStartupIntradayHistory(DateTimeOffset completedAtUtc)
        {
            Instruments.Clear();
            return Interlocked.Exchange(ref _completedTicks, completedAtUtc.UtcTicks) == 0;
        }
    }
}
