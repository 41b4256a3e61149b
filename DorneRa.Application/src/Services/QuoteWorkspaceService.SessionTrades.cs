/*
 * Loads archived trade prints for an instrument's current session into the runtime, reads back one
 * archive day, imports evidence revisions into the archive, and rebuilds a session's trades and
 * candles by paging broker historical ticks backward. Session loads are serialized by
 * _sessionTradesGate and cached in _loadedTrades, so a session already covered is not read again.
 * Evidence import checks every link before it appends anything, then flushes the store and updates
 * the runtime. Recovery keeps per-instrument progress in _transactionRecoveries, so a run that is
 * cancelled or fails can resume from its cursor, and only one recovery runs at a time.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using DorneRa.Application.Coordinators;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    private static readonly TimeOnly StartupArchiveReplayCutoff = new(22, 15);
    private static readonly TimeSpan FuturesRolloverCheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan IntradayBarBackfillCheckInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AcquisitionHoursCheckInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AcquisitionScheduleRefreshRetryInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Resolved once; MarketDate and ArchiveMidnight both use this zone, so archive dates and their
    /// UTC bounds always agree with each other.
    /// </summary>
    private static readonly TimeZoneInfo ArchiveZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
    private async Task EnsureSessionTradesAsync(ResolvedInstrument instrument, bool warmTape, CancellationToken token,
        IMarketDataArchiveReader? reader = null)
    {
        reader ??= _marketDataArchiveReader;
        if (reader is null)
            return;
        var session = DescribeSession(instrument);
        // Fast path without the gate; the same check is repeated after the gate is taken because
        // another caller may have finished the load while this one waited.
        if (_loadedTrades.TryGetValue(instrument.StableKey, out var active) && active.Includes(session))
            return;
        var waiting = Stopwatch.GetTimestamp();
        await _sessionTradesGate.WaitAsync(token);
        // Lock wait is added to the startup timing only when it is tracking this same instrument.
        var timing = _startupCardTiming.Value;
        if (timing is not null && timing.InstrumentKey == instrument.StableKey)
            timing.TradesLockWaitMs += Stopwatch.GetElapsedTime(waiting).TotalMilliseconds;
        try
        {
            session = DescribeSession(instrument);
            if (_loadedTrades.TryGetValue(instrument.StableKey, out active) && active.Includes(session))
                return;
            // When the cached load is the same session (per IsSameSession), only the part before
            // its From is read; otherwise reading runs up to now plus one tick, so a print stamped
            // exactly now still passes the exclusive upper bound.
            var end = active is not null && active.IsSameSession(session) ? active.From : _timeProvider.GetUtcNow().AddTicks(1);
            // Preserve capture order inside each market date.
            var batch = new List<TradePrint>(TradeLoadBatch);
            // The last date comes from end minus one tick, so an end falling exactly on an archive
            // midnight does not add an empty following day.
            for (var date = MarketDate(session.From); date <= MarketDate(end.AddTicks(-1)); date = date.AddDays(1))
            {
                var start = ArchiveMidnight(date);
                // Each day's slice is the half-open range [max(session start, midnight), min(next
                // midnight, end)), so adjacent days never share a print.
                var from = session.From > start ? session.From : start;
                var nextDate = ArchiveMidnight(date.AddDays(1));
                var to = nextDate < end ? nextDate : end;
                await foreach (var print in reader.ReadTradePrintsAsync(
                    date,
                    instrument.StableKey,
                    from,
                    to,
                    token))
                {
                    // Prints outside the requested half-open range are dropped here even if the
                    // reader returns them.
                    if (print.TimestampUtc < from || print.TimestampUtc >= to)
                        continue;
                    if (_startupCardTiming.Value is { } tradeTiming
                        && tradeTiming.InstrumentKey == instrument.StableKey)
                    {
                        tradeTiming.TradesRead++;
                    }
                    batch.Add(print);
                    // Prints are handed to the runtime in chunks of TradeLoadBatch instead of
                    // being held for the whole session.
                    if (batch.Count >= TradeLoadBatch)
                    {
                        _runtime.ApplyArchivedSessionTrades(batch, warmTape);
                        batch.Clear();
                    }
                }
            }
            if (batch.Count > 0)
                _runtime.ApplyArchivedSessionTrades(batch, warmTape);
            // The session is recorded only after every day has been applied; if reading throws,
            // nothing is recorded and a later call reads again.
            _loadedTrades[instrument.StableKey] = session;
            _runtime.PublishArchivedSessionTrades(instrument.StableKey);
        }
        finally { _sessionTradesGate.Release(); }
    }
    /// <summary>
    /// Builds the load descriptor for the current session: an overnight session is used as is,
    /// otherwise the start is the earliest of the archive midnight, the midnight in the
    /// instrument's own zone, and every extended or regular trading window of that date.
    /// </summary>
    private SessionLoad DescribeSession(ResolvedInstrument instrument)
    {
        var now = _timeProvider.GetUtcNow();
        var calendar = new InstrumentSessionCalendar(instrument);
        if (calendar.OvernightSession(now) is { } overnight)
            return new(overnight.Date, overnight.StartUtc, instrument.ConId, instrument.LastTradeDateOrContractMonth);
        // Falls back to the archive-zone date when the calendar gives no display date.
        var date = calendar.DisplayDate(now) ?? MarketDate(now);
        var start = ArchiveMidnight(date);
        if (calendar.TimeZone is { } zone)
        {
            var clockMidnight = date.ToDateTime(TimeOnly.MinValue);
            var clockStart = new DateTimeOffset(
                clockMidnight,
                zone.GetUtcOffset(clockMidnight)).ToUniversalTime();
            // Whichever midnight is earlier in UTC wins; for example, if the instrument's zone
            // reaches midnight one hour before the archive zone, the start moves one hour earlier.
            if (clockStart < start)
                start = clockStart;
        }
        // Windows that open before either midnight, such as a session starting the previous
        // evening, pull the start earlier still.
        foreach (var window in calendar.Day(extended: true, date).Windows
            .Concat(calendar.Day(extended: false, date).Windows))
        {
            if (window.StartUtc < start)
                start = window.StartUtc;
        }
        return new(date, start, instrument.ConId, instrument.LastTradeDateOrContractMonth);
    }

    private static DateOnly MarketDate(DateTimeOffset time) => DateOnly.FromDateTime(
        TimeZoneInfo.ConvertTime(time, ArchiveZone).DateTime);
    private static DateTimeOffset ArchiveMidnight(DateOnly date) => new(
        TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(TimeOnly.MinValue), ArchiveZone));
    /// <summary>
    /// Reads every archived print for one key and date and passes only prints that
    /// TradePricePolicy.IsEligible rejects to the runtime, in chunks of 200.
    /// </summary>
    public async Task<string> LoadOtherOperationsAsync(
        string key,
        DateOnly date,
        CancellationToken token = default)
    {
        if (_marketDataArchiveReader is null)
            return "Archive locale indisponible.";
        var count = 0;
        var batch = new List<TradePrint>();
        await foreach (var print in _marketDataArchiveReader.ReadTradePrintsAsync(date, key, cancellationToken: token))
        {
            // Count includes every print read, eligible or not; when the 50,001st arrives, the
            // pending batch is applied and the method stops without adding that print.
            if (++count > 50_000)
            {
                _runtime.ApplyHistoricalTradePrints(batch);
                return "Lecture limitée à 50 000 observations ; choisir une archive moins volumineuse dans Records.";
            }
            if (!TradePricePolicy.IsEligible(print))
                batch.Add(print);
            if (batch.Count >= 200)
            {
                _runtime.ApplyHistoricalTradePrints(batch);
                batch.Clear();
                // Yields after each chunk so a large day does not hold the caller's context for
                // the whole read.
                await Task.Yield();
            }
        }
        // Applied even when the batch is empty.
        _runtime.ApplyHistoricalTradePrints(batch);
        return $"{count:N0} observations relues ; les dernières opérations particulières sont affichées.";
    }
    /// <summary>
    /// Returns the number of distinct ObservationIds appended; links whose revision is already
    /// archived are counted out.
    /// </summary>
    public async Task<int> ImportTradeEvidenceAsync(IReadOnlyList<TradeEvidenceImport> evidence, CancellationToken token = default)
    {
        if (_marketDataArchiveReader is not IMarketDataArchiveStore store)
            throw new InvalidOperationException("Archive locale indisponible.");
        if (_tradeEvidenceVerifier is null)
            throw new InvalidOperationException("Vérificateur de publications indisponible.");
        // Accepts between 1 and 100 links; an empty list throws as well.
        if (evidence.Count is < 1 or > 100)
            throw new InvalidDataException("Importer de 1 à 100 preuves à la fois.");
        var revisions = new List<TradePrint>();
        // Every check here can throw, and nothing is appended until the loop ends, so one bad link
        // makes the whole call write nothing.
        foreach (var link in evidence)
        {
            var state = _runtime.GetState(link.InstrumentKey)
                ?? throw new InvalidDataException("Instrument absent du poste.");
            var matches = new List<TradePrint>();
            // Collects every ObservationId found in the ±1 ms window, so a revision whose id is
            // already archived is not verified or appended again.
            var existingIds = new HashSet<string>(StringComparer.Ordinal);
            var date = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(link.BrokerTimestampUtc, WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId)).Date);
            await foreach (var candidate in _marketDataArchiveReader!.ReadTradePrintsAsync(
                date,
                link.InstrumentKey,
                link.BrokerTimestampUtc.AddMilliseconds(-1),
                link.BrokerTimestampUtc.AddMilliseconds(1),
                token))
            {
                if (candidate.ObservationId is not null)
                    existingIds.Add(candidate.ObservationId);
                if (candidate.ObservationId == link.ObservationId)
                    matches.Add(candidate);
            }
            // Exactly one archived print must carry the link's ObservationId; zero or several
            // matches both throw.
            if (matches.Count != 1)
                throw new InvalidDataException("Observation IB introuvable ou ambiguë dans l'archive locale.");
            var trade = matches[0];
            // The fourth comma-separated field of the raw record must equal the instrument
            // currency; a record with fewer than four fields yields null and so also throws.
            if (state.Instrument.Currency.Length > 0
                && link.Evidence.RawRecord.Split(',').ElementAtOrDefault(3) != state.Instrument.Currency)
                throw new InvalidDataException("Devise de la preuve incompatible avec l'instrument.");
            var revision = link.Qualify(trade, _timeProvider.GetUtcNow());
            if (!existingIds.Contains(revision.ObservationId!))
            {
                // Verification happens before the revision is kept, and VerifiedAtUtc is stamped
                // only after it returns.
                await _tradeEvidenceVerifier.VerifyAsync(revision.QualificationEvidence!, token);
                revisions.Add(revision with
                {
                    QualificationEvidence = revision.QualificationEvidence! with
                    {
                        VerifiedAtUtc = _timeProvider.GetUtcNow()
                    }
                });
            }
        }
        // Write every immutable revision before updating the runtime.  Do
        // not rewrite entire day files when it is sufficient to flush appends.
        foreach (var revision in revisions.DistinctBy(r => r.ObservationId))
            await store.AppendTradePrintAsync(revision, token);
        // Appends are flushed before the runtime sees the revisions.
        await store.FlushAsync(token);
        // Reclassification is an immutable receipt that supplements the original observation.
        _runtime.ApplyHistoricalTradePrints(revisions);
        return revisions.DistinctBy(r => r.ObservationId).Count();
    }
    /// <summary>
    /// Rebuilds a session by requesting historical ticks that end at a cursor, moving the cursor
    /// earlier after each page until the earliest window start is reached, and publishing trades
    /// and merged candles page by page.
    /// </summary>
    public async Task<string> RecoverTransactionsAsync(
        string key,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        // Cancels when either the caller or the service's recovery lifetime cancels.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            token, _transactionRecoveryLifetime.Token);
        token = lifetime.Token;
        // Timeout zero: a second concurrent call fails at once instead of queueing.
        if (!await _transactionRecoveryGate.WaitAsync(0, token))
            throw new InvalidOperationException("A transaction recovery is already running.");
        try
        {
            var state = _runtime.GetState(key) ?? throw new InvalidOperationException("Select a subscribed instrument.");
            if (state.Instrument.SecurityType is not "STK" and not "FUT")
                throw new InvalidOperationException("Transaction recovery is available for stocks and futures.");
            if (Session.State != BrokerConnectionState.Connected)
                throw new InvalidOperationException("Connect to TWS first.");
            var windows = IntradayRealtimeBarBackfillPlanner.RecoveryWindows(
                state.Instrument, _timeProvider.GetUtcNow(), state.Preferences.Feeds);
            if (windows.Count == 0)
                return "No completed session interval to recover.";
            var from = windows.Min(w => w.From);
            var to = windows.Max(w => w.To);
            // Saved progress is reused only when the start, the extended-hours flag and a
            // non-shrinking end all still match and the previous run did not finish; otherwise
            // recovery restarts from the end.
            if (!_transactionRecoveries.TryGetValue(key, out var recovery)
                || recovery.From != from
                || recovery.To > to
                || recovery.Extended != state.Preferences.Feeds.ExtendedSessionEnabled
                || recovery.Complete)
            {
                _transactionRecoveries[key] = recovery = new(
                    from, to, state.Preferences.Feeds.ExtendedSessionEnabled);
            }
            var page = 0;
            using var historyScope = new HistoryRetrievalScope(_runtime, key);
            while (!recovery.Complete && recovery.Cursor >= from)
            {
                token.ThrowIfCancellationRequested();
                // Checked before and after each broker call, so a change in acquisition hours
                // during the request stops the run before that page is restored.
                EnsureAcquisitionHoursUnchanged(key, state.Preferences.Feeds);
                progress?.Report($"Session transactions · page {++page} · {recovery.Trades:N0} received · before {recovery.Cursor.ToLocalTime():HH:mm:ss} · waiting for IB/shared request budget…");
                var batch = await _broker.BackfillHistoricalTicksAsync(
                    state.Instrument,
                    new HistoricalTicksBackfillRequest
                    {
                        InstrumentKey = key,
                        EndTimestampUtc = recovery.Cursor,
                        TimeZoneId = "UTC",
                        WhatToShow = "Trades",
                        UseRegularTradingHours = !state.Preferences.Feeds.ExtendedSessionEnabled,
                        Reason = "transaction-recovery"
                    },
                    token);
                EnsureAcquisitionHoursUnchanged(key, state.Preferences.Feeds);
                var ordered = batch.Trades.OrderBy(t => t.TimestampUtc).ToArray();
                var first = ordered.Length == 0 ? from : ordered[0].TimestampUtc;
                // An empty page, or a page whose earliest tick is at or before the recovery start,
                // ends the paging.
                var complete = ordered.Length == 0 || first <= from;
                // Ticks are kept only if they fall before the recovery end and inside some
                // recovery window.
                var trades = ordered.Where(t => t.TimestampUtc < recovery.To && windows.Any(
                    w => t.TimestampUtc >= w.From && t.TimestampUtc < w.To)).ToArray();
                var candidateBars = ObservedTradeCandles.FromHistorical(trades, from, recovery.To);
                var changed = new List<RealtimeBarSnapshot>();
                foreach (var incoming in candidateBars)
                {
                    var bar = incoming;
                    // Pages arrive newest first, so a stored bar at the same timestamp holds later
                    // trades: it keeps its Close, the new page's earlier trades keep the Open, and
                    // WAP is volume-weighted, e.g. WAP 10 × 100 and WAP 11 × 300 give 4300 / 400 =
                    // 10.75.
                    if (recovery.Bars.TryGetValue(incoming.TimestampUtc, out var earlier))
                    {
                        var volume = incoming.Volume + earlier.Volume;
                        bar = incoming with
                        {
                            High = Math.Max(incoming.High, earlier.High),
                            Low = Math.Min(incoming.Low, earlier.Low),
                            Close = earlier.Close,
                            Volume = volume,
                            Wap = volume <= 0 ? incoming.Wap
                                : ((incoming.Wap * incoming.Volume) + (earlier.Wap * earlier.Volume)) / volume,
                            TradeCount = incoming.TradeCount + earlier.TradeCount
                        };
                    }
                    // Bars stay marked partial until the last page is seen.
                    changed.Add(bar with { IsPartial = !complete });
                }
                var available = _timeProvider.GetUtcNow();
                var events = trades.Select(t => new ReplayEvent
                {
                    InstrumentKey = key,
                    Kind = ReplayEventKind.TradePrint,
                    AvailableAtUtc = available,
                    IsContext = true,
                    Trade = t
                }).ToList();
                events.AddRange(changed.Select(b => new ReplayEvent
                {
                    InstrumentKey = key,
                    Kind = ReplayEventKind.RealtimeBar,
                    AvailableAtUtc = available,
                    IsContext = true,
                    Bar = b
                }));
                // Progress is updated only after events are restored and flushed, so if this
                // throws the same page is requested again on the next run.
                await RestoreSessionEventsAsync(events, token);
                if (_marketDataArchiveReader is IMarketDataArchiveStore store)
                    await store.FlushAsync(token);
                foreach (var bar in changed)
                    recovery.Bars[bar.TimestampUtc] = bar;
                recovery.Trades += trades.Length;
                recovery.Complete = complete;
                if (!complete)
                {
                    // The next request ends one second before the earliest tick; a cursor that
                    // would not move earlier throws rather than repeating the same page.
                    var previous = first.AddSeconds(-1);
                    if (previous >= recovery.Cursor)
                        throw new InvalidOperationException("IB tick cursor did not advance; received pages retained.");
                    recovery.Cursor = previous;
                    // Waits 2.1 seconds between pages.
                    await Task.Delay(TimeSpan.FromMilliseconds(2_100), token);
                }
            }
            // Publishes every accumulated bar once more with IsPartial cleared, including bars
            // from earlier interrupted runs.
            var completed = recovery.Bars.Values.Select(b => new ReplayEvent
            {
                InstrumentKey = key,
                Kind = ReplayEventKind.RealtimeBar,
                AvailableAtUtc = _timeProvider.GetUtcNow(),
                IsContext = true,
                Bar = b with { IsPartial = false }
            }).ToArray();
            await RestoreSessionEventsAsync(completed, token);
            return $"Session recovered through {recovery.To.ToLocalTime():HH:mm:ss} · {recovery.Trades:N0} transactions · {recovery.Bars.Count:N0} candles. Live collection continues.";
        }
        finally
        {
            _transactionRecoveryGate.Release();
        }
    }
    /// <summary>
    /// Pending work for one instrument: the trade prints to confirm, when the next attempt is due,
    /// how many attempts were made and when a deferral was last logged.
    /// </summary>
    private sealed class PendingTapeConfirmation
    {
        public readonly List<TradePrint> Targets = [];
        public DateTimeOffset? LastDeferralLog;
        public DateTimeOffset Due;
        public int Attempts;
        public PendingTapeConfirmation(DateTimeOffset due) => Due = due;
    }
    /// <summary>
    /// The quote is read outside the lock; only the shared Targets list is read under
    /// _liveTapeGate.
    /// </summary>
    private bool HasMatchingPendingTransaction(System.Collections.Generic.KeyValuePair<string, PendingTapeConfirmation> pair)
    {
        var quote = _runtime.GetState(pair.Key)?.Quote;
        lock (_liveTapeGate)
            return pair.Value.Targets.Any(t => MatchesIbLast(t, quote));
    }
    private bool IsSystemInstrument(string key)
    {
        var state = _runtime.GetState(key);
        return state is not null && state.IsSystemInstrument;
    }
    /// <summary>
    /// Instruments without a recorded attempt return DateTimeOffset.MinValue, so they count as the
    /// oldest.
    /// </summary>
    private DateTimeOffset PendingLastAccess(System.Collections.Generic.KeyValuePair<string, PendingTapeConfirmation> pair)
    {
        lock (_liveTapeGate)
            return _liveTapeAttempts.GetValueOrDefault(pair.Key, DateTimeOffset.MinValue);
    }
    /// <summary>
    /// Disposable that does nothing when disposed.
    /// </summary>
    private sealed class EmptyDeferral : IDisposable { public void Dispose() { } }
    private readonly record struct StartupIntradayArchiveWindow(
        DateOnly MarketDate,
        DateTimeOffset FromUtc,
        DateTimeOffset ToUtc);

    /// <summary>
    /// Returns milliseconds since the stage's last mark and moves the mark to now, so consecutive
    /// calls measure consecutive stages.
    /// </summary>
    private static double BeginStartupCardStage(ref StartupStageStopwatch stage)
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(stage.step, now).TotalMilliseconds;
        stage.step = now;
        return elapsed;
    }
}
