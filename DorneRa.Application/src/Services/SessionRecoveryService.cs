/*
 * Recovers missing 5-second session bars for each scheduled instrument. It computes the recovery
 * windows, collects the coverage already known locally or from the cloud store, and tries a cloud
 * restore for what is still missing. Any remaining gaps are requested from the broker chunk by
 * chunk, and each result is committed as replay events plus coverage. Schedule and
 * ScheduleFromCloud start one background task per instrument key under _taskGate, each with a
 * cancellation source linked to _run, which pausing cancels, and to _stop, which stopping cancels.
 * DeferStart parks scheduling until every deferral is disposed, and all progress leaves through
 * Publish and the Progress event.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// restore receives recovered events before they are archived and queued. loadSessionBars runs
/// before every local check. readSessionBars supplies local bars only when no cloud is configured.
/// </summary>
public sealed class SessionRecoveryService(
    IBrokerSessionClient broker,
    IMarketDataArchiveStore archive,
    Func<IReadOnlyList<ReplayEvent>, CancellationToken, Task> restore,
    ISessionMarketCloud? cloud = null,
    TimeProvider? time = null,
    Action<string, IReadOnlyList<VerifiedEmptyMarketInterval>>? verifiedEmpty = null,
    Func<ResolvedInstrument, CancellationToken, Task>? loadSessionBars = null,
    Func<ResolvedInstrument, DateTimeOffset, DateTimeOffset, IReadOnlyList<RealtimeBarSnapshot>>? readSessionBars = null)
    : IAsyncDisposable
{
    /// <summary>
    /// Every timestamp and the pacing delay in Reserve read this provider, so an injected clock
    /// controls both.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// Cancelled and disposed only by StopCoreAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Replaced by Resume because a cancelled source cannot be reset. Runs started after a resume
    /// link to the new source.
    /// </summary>
    private CancellationTokenSource _run = new();
    /// <summary>
    /// Admits one broker chunk at a time across all instruments. Reserve is only called while it is
    /// held, so _requests is never touched by two runs at once.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Admits one cloud restore pass at a time across all instruments.
    /// </summary>
    private readonly SemaphoreSlim _cloudSerial = new(1, 1);
    /// <summary>
    /// Guards the flags and dictionaries below; _coverage is guarded only while a run looks up its
    /// list.
    /// </summary>
    private readonly object _taskGate = new();
    private readonly Dictionary<string, Task> _tasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The source of each key's current run. A finishing task removes it only if it is still the
    /// same source.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _instrumentRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The selection a run was started with. An equal tuple lets Schedule keep the running task,
    /// and Resume reuses its Extended flag.
    /// </summary>
    private readonly Dictionary<string, (string Zone, string Window, bool Extended)> _selections = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ResolvedInstrument> _instruments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The earliest window start per key. Publish stamps it onto every status.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _sessionStarts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SessionRecoveryStatus> _statuses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bars recovered from the broker. The count is reused only while the session start is
    /// unchanged.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Start, long Count)> _recoveredCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by ConId, not StableKey. The same list object is handed to each run as known and grows
    /// as coverage is committed.
    /// </summary>
    private readonly Dictionary<int, List<MarketCoverage>> _coverage = [];
    /// <summary>
    /// Time, weight and key of recent broker requests, used by Reserve for pacing.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, int Weight, string Key)> _requests = [];
    private Task? _stopping;
    private Task? _pausing;
    private bool _paused;
    /// <summary>
    /// Number of open deferrals; scheduling is parked while it is above zero.
    /// </summary>
    private int _deferrals;
    /// <summary>
    /// Latest parked request per key; a later call for the same key overwrites it.
    /// </summary>
    private readonly Dictionary<string, (ResolvedInstrument Instrument, QuoteFeedPreferences Feeds)> _deferred =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys whose current task came from ScheduleFromCloud. Schedule lets such a task finish
    /// instead of cancelling it.
    /// </summary>
    private readonly HashSet<string> _cloudOnly = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parked keys to release through ScheduleFromCloud rather than Schedule.
    /// </summary>
    private readonly HashSet<string> _deferredCloudOnly = new(StringComparer.OrdinalIgnoreCase);

    public event Action<SessionRecoveryStatus>? Progress;
    public bool IsPaused
    {
        get { lock (_taskGate) return _paused; }
    }

    /// <summary>
    /// Every call must be matched by disposing the returned handle. Parked requests are released
    /// only when the last handle is disposed.
    /// </summary>
    public IDisposable DeferStart()
    {
        lock (_taskGate) _deferrals++;
        return new Deferral(this);
    }

    private void EndDeferral()
    {
        (ResolvedInstrument Instrument, QuoteFeedPreferences Feeds)[] releases;
        lock (_taskGate)
        {
            // With two open deferrals, the first dispose drops the count to 1 and returns without
            // releasing anything.
            if (--_deferrals > 0) return;
            // Releases are taken under the lock but scheduled afterwards. If a new deferral opens
            // in between, Schedule parks them again.
            releases = _deferred.Values.ToArray();
            _deferred.Clear();
        }

        foreach (var release in releases)
        {
            var cloudOnly = false;
            // A later full Schedule call removes the key from this set, so such entries go through
            // Schedule.
            lock (_taskGate) cloudOnly = _deferredCloudOnly.Remove(release.Instrument.StableKey);
            if (cloudOnly)
            {
                ScheduleFromCloud(release.Instrument, release.Feeds);
            }
            else
            {
                Schedule(release.Instrument, release.Feeds);
            }
        }
    }

    /// <summary>
    /// Registers the instrument, then parks the request, records it while paused, or starts a new
    /// run. A new run is chained after the key's previous task, so runs for one key never overlap.
    /// </summary>
    public void Schedule(ResolvedInstrument instrument, QuoteFeedPreferences? feeds = null)
    {
        Task? running;
        CancellationTokenSource? run;
        var key = instrument.StableKey;
        lock (_taskGate)
        {
            // Requests made after stopping has begun are dropped.
            if (_stopping is not null || _stop.IsCancellationRequested) return;
            _instruments[key] = instrument;
            // Deferral is skipped while paused, because the paused branch already records the
            // request for Resume.
            if (_deferrals > 0 && !_paused)
            {
                _deferredCloudOnly.Remove(key);
                _deferred[key] = (instrument, feeds);
                Publish(new SessionRecoveryStatus(
                    key, instrument.DisplaySymbol, "Queued",
                    "Waiting for the recovery queue.", 0, 0, 0));
                return;
            }

            feeds ??= new QuoteFeedPreferences();
            // Compared by value, so changing the time zone, recovery schedule or extended-session
            // flag restarts recovery.
            var selection = (instrument.TimeZoneId,
                InstrumentAcquisitionHours.RecoverySchedule(instrument, feeds),
                feeds.ExtendedSessionEnabled);
            // Only the selection is kept while paused. A Paused status is published once per key
            // and not repeated.
            if (_paused)
            {
                _selections[key] = selection;
                if (!_statuses.TryGetValue(key, out var current) || current.Stage != "Paused")
                {
                    Publish(new SessionRecoveryStatus(key, instrument.DisplaySymbol,
                        "Paused", "Recovery paused · live quotes continue.", 0, 0, 0));
                }
                return;
            }

            // A running task is kept only if it is a full run with an identical selection.
            _tasks.TryGetValue(key, out running);
            if (running is not null && !running.IsCompleted &&
                !_cloudOnly.Contains(key) &&
                _selections.GetValueOrDefault(key) == selection)
            {
                return;
            }

            // A cloud-only run is not cancelled; the new task waits for it to finish. Any other
            // previous run is cancelled, and the new task still waits for it to end.
            if (!_cloudOnly.Remove(key) &&
                _instrumentRuns.TryGetValue(key, out var previous))
            {
                previous.Cancel();
            }
            _selections[key] = selection;
            // These windows only set the session start shown in the Queued status. RecoverAsync
            // recomputes them when it runs.
            var windows = IntradayRealtimeBarBackfillPlanner.RecoveryWindows(instrument, _time.GetUtcNow(), feeds);
            if (windows.Count > 0)
            {
                _sessionStarts[key] = windows.Min(w => w.From);
            }
            else
            {
                _sessionStarts.Remove(key);
            }
            // Linked so that either a pause or a stop cancels this run.
            run = CancellationTokenSource.CreateLinkedTokenSource(_run.Token, _stop.Token);
            _instrumentRuns[key] = run;
            Publish(new SessionRecoveryStatus(key, instrument.DisplaySymbol,
                "Queued", "Waiting for the local bar check.", 0, 0, 0));
            _tasks[key] = Task.Run(async () =>
            {
                try
                {
                    if (running is not null) await running;
                    await RecoverSafe(instrument, feeds, run.Token, false);
                }
                finally
                {
                    // A newer Schedule may have replaced the source, so only a matching entry is
                    // removed.
                    lock (_taskGate)
                    {
                        if (_instrumentRuns.GetValueOrDefault(key) == run)
                        {
                            _instrumentRuns.Remove(key);
                        }
                        run.Dispose();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Does nothing without a cloud store, for ConId of 0 or less, or while paused or stopping. It
    /// never replaces an unfinished task of either kind.
    /// </summary>
    public void ScheduleFromCloud(ResolvedInstrument instrument,
        QuoteFeedPreferences? feeds = null)
    {
        if (cloud is null || instrument.ConId <= 0) return;
        lock (_taskGate)
        {
            if (_stopping is not null || _stop.IsCancellationRequested || _paused) return;
            var key = instrument.StableKey;
            _instruments.TryAdd(key, instrument);
            if (_deferrals > 0)
            {
                // A parked full request takes precedence over a cloud-only one.
                if (_deferred.ContainsKey(key)) return;
                _deferred[key] = (instrument, feeds);
                _deferredCloudOnly.Add(key);
                return;
            }

            if (_tasks.TryGetValue(key, out var existing) && !existing.IsCompleted) return;
            feeds ??= new QuoteFeedPreferences();
            var windows = IntradayRealtimeBarBackfillPlanner.RecoveryWindows(
                instrument, _time.GetUtcNow(), feeds);
            // Unlike Schedule, nothing is published when no window has completed.
            if (windows.Count == 0) return;
            _sessionStarts[key] = windows.Min(w => w.From);
            var run = CancellationTokenSource.CreateLinkedTokenSource(_run.Token, _stop.Token);
            _instrumentRuns[key] = run;
            // Marks the run so that a later Schedule waits for it instead of cancelling it.
            _cloudOnly.Add(key);
            _tasks[key] = Task.Run(async () =>
            {
                try
                {
                    await RecoverSafe(instrument, feeds, run.Token, true);
                }
                finally
                {
                    lock (_taskGate)
                    {
                        if (_instrumentRuns.GetValueOrDefault(key) == run)
                        {
                            _instrumentRuns.Remove(key);
                        }
                        run.Dispose();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Stamps the known session start and stores the status as the key's latest. Each subscriber is
    /// then invoked outside the lock, and a throwing subscriber does not stop the others or the
    /// run.
    /// </summary>
    private void Publish(SessionRecoveryStatus status)
    {
        lock (_taskGate)
        {
            if (_sessionStarts.TryGetValue(status.InstrumentKey, out var start))
            {
                status = status with { SessionStart = start };
            }
            _statuses[status.InstrumentKey] = status;
        }
        var handler = Progress;
        if (handler is null)
        {
            return;
        }

        foreach (var subscriber in handler.GetInvocationList().Cast<Action<SessionRecoveryStatus>>())
        {
            try
            {
                subscriber(status);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Cancellation ends the run silently. Any other failure becomes an Incomplete status that
    /// keeps the last published counters when one exists.
    /// </summary>
    private async Task RecoverSafe(ResolvedInstrument instrument,
        QuoteFeedPreferences feeds, CancellationToken token,
        bool cloudOnly = false)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
        try
        {
            await RecoverAsync(instrument, linked.Token, feeds, cloudOnly);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (!linked.IsCancellationRequested)
        {
            SessionRecoveryStatus? last;
            lock (_taskGate) _statuses.TryGetValue(instrument.StableKey, out last);
            Publish(last is null
                ? new SessionRecoveryStatus(instrument.StableKey,
                    instrument.DisplaySymbol, "Incomplete", ex.Message, 0, 0, 0)
                : last with { Stage = "Incomplete", Message = ex.Message });
        }
    }

    /// <summary>
    /// Runs one recovery pass in a fixed order: local check, then cloud restore, then broker
    /// chunks, reporting each stage. A cloud-only pass stops after the cloud step.
    /// </summary>
    public async Task RecoverAsync(ResolvedInstrument instrument, CancellationToken token,
        QuoteFeedPreferences? feeds = null, bool cloudOnly = false)
    {
        token.ThrowIfCancellationRequested();
        feeds ??= new QuoteFeedPreferences();
        var windows = IntradayRealtimeBarBackfillPlanner.RecoveryWindows(instrument,
            _time.GetUtcNow(), feeds);
        // Clearing the start keeps later statuses for this key from showing a stale session.
        if (windows.Count == 0)
        {
            lock (_taskGate) _sessionStarts.Remove(instrument.StableKey);
            Publish(new SessionRecoveryStatus(instrument.StableKey,
                instrument.DisplaySymbol, "Waiting",
                "No completed trading interval in the IB schedule.", 0, 0, 0));
            return;
        }

        var start = windows.Min(w => w.From);
        var end = windows.Max(w => w.To);
        List<MarketCoverage> known;
        long count;
        lock (_taskGate)
        {
            _sessionStarts[instrument.StableKey] = start;
            // The list outlives runs. With a start of 14:30, an entry ending at 14:30 is dropped
            // and one spanning 14:00–14:35 is kept.
            if (!_coverage.TryGetValue(instrument.ConId, out var coverage))
            {
                _coverage[instrument.ConId] = coverage = [];
            }
            known = coverage;
            known.RemoveAll(c => c.To <= start);
            // A new session start resets the recovered count to 0.
            count = _recoveredCounts.TryGetValue(instrument.StableKey, out var recovered) &&
                recovered.Start == start ? recovered.Count : 0;
        }
        long available = 0;
        var coverageKnown = false;
        // CompletedSlots subtracts the slots still missing from BARS coverage from this total.
        var expectedSlots = windows.Sum(w => SessionRecoveryPlanner.SlotCount(w.From, w.To));
        long CompletedSlots() => expectedSlots - windows.Sum(w =>
            SessionRecoveryPlanner.Missing(
                w.From,
                w.To,
                known.Where(c => c.Stream == "BARS")).Sum(
                g => SessionRecoveryPlanner.SlotCount(g.From, g.To)));
        // Sends the empty BARS entries that overlap the session to the callback. Entries without
        // evidence default to IB_VERIFIED_EMPTY.
        void PublishVerifiedEmpty() => verifiedEmpty?.Invoke(instrument.StableKey, known
            .Where(c => c.Stream == "BARS" &&
                c.Empty && c.From < end && c.To > start)
            .Select(c => new VerifiedEmptyMarketInterval(c.From, c.To,
                c.Evidence ?? "IB_VERIFIED_EMPTY"))
            .ToArray());
        // Statuses are dropped once the token is cancelled, so a paused or stopped run cannot
        // overwrite the Paused status published afterwards. Halt evidence outranks plain empty
        // history in the summary.
        void Report(string stage, string message, int done = 0, int total = 0,
            DateTimeOffset? cursor = null, DateTimeOffset? resumeAt = null)
        {
            var status = new SessionRecoveryStatus(instrument.StableKey, instrument.DisplaySymbol,
                stage, message, done, total, count, cursor, start, available,
                known.Any(c => c.Empty && c.Evidence == "IB_HALTED")
                    ? "Checked · market interruption"
                    : known.Any(c => c.Empty) ? "Checked · empty history" : null,
                coverageKnown ? CompletedSlots() : 0,
                coverageKnown ? expectedSlots : 0,
                resumeAt);
            if (!token.IsCancellationRequested)
            {
                Publish(status);
            }
        }
        bool HasGaps() => windows.Any(w => SessionRecoveryPlanner.Missing(w.From, w.To,
            known.Where(c => c.Stream == "BARS")).Count > 0);
        Report("Local", "Checking the local bar cache…");
        if (loadSessionBars is not null)
        {
            await loadSessionBars(instrument, token);
        }
        // Pending archive writes are flushed before local coverage is read.
        await archive.FlushAsync(token);
        if (cloud is not null)
        {
            known.AddRange(await cloud.ReadLocalAsync(instrument, start, end, token,
                new InlineProgress<SessionMarketProgress>(p =>
                {
                    // Reported bar counts replace available rather than adding to it.
                    available = p.Bars;
                    Report(p.Stage, p.Message);
                })));
        }
        else
        {
            var localBars = readSessionBars?.Invoke(instrument, start, end);
            if (localBars is not null)
            {
                available = localBars.Count;
                // Without a cloud store, coverage is derived from the bars themselves.
                known.AddRange(SessionRecoveryPlanner.CoverageFromBars(
                    instrument.ConId, end, localBars));
            }
        }
        coverageKnown = true;
        // Deduplicates in place so that the list shared through _coverage stays the same object.
        var deduplicatedCoverage = known.DistinctBy(c => (c.ConId, c.Stream, c.From, c.To,
            c.Empty, c.Evidence)).ToArray();
        known.Clear();
        known.AddRange(deduplicatedCoverage);
        // Trading halts are only known from the cloud store.
        var halts = cloud is null
            ? Array.Empty<TradingHaltInterval>()
            : await cloud.ReadHaltsAsync(instrument, start, end, token);
        PublishVerifiedEmpty();
        // The number of chunks is the denominator for every done/total pair reported below.
        var chunks = windows.SelectMany(w => SessionRecoveryPlanner.HourChunks(w.From, w.To))
            .ToArray();
        // Reports Complete if any non-empty BARS coverage overlaps the session, otherwise Empty.
        void Finish()
        {
            PublishVerifiedEmpty();
            var hasBars = known.Any(c => c.Stream == "BARS" &&
                !c.Empty && c.From < end && c.To > start);
            Report(hasBars ? "Complete" : "Empty",
                hasBars ? $"Up to date · {available:N0} local bars · {count:N0} recovered from IB."
                    : "Checked · no bars returned for this session.",
                chunks.Length, chunks.Length);
        }
        // First records halts that overlap the range as IB_HALTED, then marks the rest of the
        // range with the given evidence. Halt bounds snap inward to 5-second steps:
        // 12:00:03–12:00:58 becomes 12:00:05–12:00:55. Halts that shrink to nothing are dropped,
        // and the rest are clipped to the range.
        async Task RememberVerifiedEmpty(DateTimeOffset from, DateTimeOffset to, string evidence)
        {
            var interruptions = halts
                .Select(h => new MarketCoverage(
                    instrument.ConId,
                    "BARS",
                    DateTimeOffset.FromUnixTimeSeconds((h.From.ToUnixTimeMilliseconds() + 4999) / 5000 * 5),
                    DateTimeOffset.FromUnixTimeSeconds(h.To.ToUnixTimeMilliseconds() / 5000 * 5),
                    true))
                .Where(c => c.From < c.To && c.From < to && c.To > from)
                .Select(c => c with { From = c.From < from ? from : c.From, To = c.To > to ? to : c.To })
                .ToArray();
            foreach (var interruption in interruptions)
            {
                // Only sub-ranges still missing are committed, so existing coverage is not
                // duplicated.
                foreach (var gap in SessionRecoveryPlanner.Missing(interruption.From, interruption.To,
                    known.Where(c => c.Stream == "BARS")))
                {
                    await Commit(instrument, Array.Empty<ReplayEvent>(),
                        new MarketCoverage(instrument.ConId, "BARS", gap.From, gap.To, true,
                            Evidence: "IB_HALTED", VerifiedAt: _time.GetUtcNow()),
                        known, token);
                }
            }
            // The halt entries are already in known, so these gaps exclude them.
            foreach (var gap in SessionRecoveryPlanner.Missing(from, to,
                known.Where(c => c.Stream == "BARS")))
            {
                await Commit(instrument, Array.Empty<ReplayEvent>(),
                    new MarketCoverage(instrument.ConId, "BARS", gap.From, gap.To, true,
                        Evidence: evidence, VerifiedAt: _time.GetUtcNow()),
                    known, token);
            }
        }
        // With nothing missing, neither the cloud nor the broker is contacted.
        if (!HasGaps())
        {
            Finish();
            return;
        }
        Report("Queued", $"Local check complete · {available:N0} bars · gaps waiting for recovery.");

        var completed = 0;
        var failures = new List<string>();
        if (cloud is not null)
        {
            Report("Queued", "Waiting for the recovery queue.", 0, chunks.Length, start);
            await _cloudSerial.WaitAsync(token);
            try
            {
                token.ThrowIfCancellationRequested();
                // The ranges are built from the gaps left after the local check.
                var cloudRanges = SessionRecoveryPlanner.CloudRanges(windows.SelectMany(
                    w => SessionRecoveryPlanner.Missing(w.From, w.To, known.Where(c =>
                        c.Stream == "BARS"))));
                foreach (var range in cloudRanges)
                {
                    Report("Cloud",
                        $"Cloud · {range.From:HH:mm:ss}–{range.To:HH:mm:ss} UTC…",
                        0, chunks.Length, range.From);
                    // Each range gets five minutes. A timeout is not an outer cancellation, so it
                    // falls through to the local-read fallback.
                    using var cloudDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    cloudDeadline.CancelAfter(TimeSpan.FromMinutes(5));
                    var before = available;
                    try
                    {
                        var restoredCoverage = await cloud.RestoreAsync(instrument, range.From, range.To,
                            cloudDeadline.Token,
                            new InlineProgress<SessionMarketProgress>(p =>
                            {
                                // Progress is proportional to cursor position. With 7 chunks, a
                                // start of 09:30, an end of 16:00 and the cursor at 12:45, the
                                // ratio is 0.5, giving 3.
                                available = before + p.Bars;
                                var done = p.Cursor is { } cursor
                                    ? (int)(chunks.Length * Math.Clamp((cursor - start) / (end - start), 0d, 1d))
                                    : 0;
                                Report(p.Stage, p.Message, done, chunks.Length, p.Cursor ?? range.From);
                            }));
                        // Empty coverage without evidence defaults to IB_VERIFIED_EMPTY.
                        var coverage = restoredCoverage.Select(c => c with
                        {
                            Evidence = c.Empty ? c.Evidence ?? "IB_VERIFIED_EMPTY" : c.Evidence
                        }).ToArray();
                        // Restored bars are flushed and empty ranges remembered before the
                        // coverage counts as known.
                        await archive.FlushAsync(token);
                        await cloud.RememberEmptyAsync(
                            coverage.Where(c => c.Empty).ToArray(), token);
                        known.AddRange(coverage);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Only outer cancellation escapes. Any other error, including the
                        // deadline, falls back to reading whatever reached the local store.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Report("Cloud pending",
                            $"Cloud unavailable: {ex.Message} Checking this gap with IB.",
                            0, chunks.Length, range.From);
                        await archive.FlushAsync(token);
                        known.AddRange(await cloud.ReadLocalAsync(
                            instrument, range.From, range.To, token, null));
                    }
                }
            }
            finally
            {
                _cloudSerial.Release();
            }
        }
        // A cloud-only pass leaves any remaining gaps for a later broker run.
        if (cloudOnly)
        {
            if (!HasGaps())
            {
                Finish();
            }
            else
            {
                Report("Cloud",
                    $"Session restored from the cloud · {available:N0} bars · the rest when TWS is connected.",
                    0, chunks.Length);
            }
            return;
        }
        foreach (var window in chunks)
        {
            // A fully covered chunk counts as completed without waiting for the broker queue.
            if (SessionRecoveryPlanner.Missing(
                    window.From, window.To,
                    known.Where(c => c.Stream == "BARS")).Count == 0)
            {
                completed++;
                continue;
            }

            // The wait starts before the Queued status is published and is awaited afterwards.
            var wait = _serial.WaitAsync(token);
            Report("Queued", "Waiting for the recovery queue.", completed, chunks.Length, window.From);
            await wait;
            try
            {
                token.ThrowIfCancellationRequested();
                var failed = false;
                // Gaps are recomputed after the queue is acquired, because coverage may have grown
                // while waiting.
                var gaps = SessionRecoveryPlanner.Missing(
                    window.From, window.To,
                    known.Where(c => c.Stream == "BARS"));
                foreach (var missing in SessionRecoveryPlanner.RequestGroups(gaps))
                {
                    // The request window may differ from the gap. The results are filtered back to
                    // the gap below.
                    var request = SessionRecoveryPlanner.RequestWindow(missing.From, missing.To);
                    try
                    {
                        // The key carries the exact request range, so repeating the same request
                        // is spaced at least 15 seconds apart.
                        await Reserve(
                            $"{instrument.ConId}:BARS:" +
                            $"{request.From:O}:{request.To:O}",
                            1,
                            token,
                            next => Report("Pacing",
                                $"IB request limit · resumes at {next:HH:mm:ss} UTC.",
                                completed, chunks.Length, missing.From, next));
                        Report("BARS",
                            $"IB · {missing.From:HH:mm:ss}–{missing.To:HH:mm:ss} UTC · {count:N0} bars received.",
                            completed, chunks.Length, missing.From);
                        var backfill = new HistoricalRealtimeBarBackfillRequest
                        {
                            InstrumentKey = instrument.StableKey,
                            EndTimestampUtc = request.To,
                            Duration = request.To - request.From,
                            BarSize = "5 secs",
                            WhatToShow = "TRADES",
                            UseRegularTradingHours = !feeds.ExtendedSessionEnabled,
                            TimeZoneId = "UTC",
                            Reason = "session-recovery",
                            PacingChanged = until => Report(
                                until is null ? "BARS" : "Pacing",
                                until is null
                                    ? "Retrieving missing bars from IB."
                                    : $"IB request limit · resumes at {until:HH:mm:ss} UTC.",
                                completed, chunks.Length, missing.From, until)
                        };
                        var historical = await broker.BackfillHistoricalRealtimeBarsAsync(
                            instrument, backfill, token);
                        // Only bars that fall in a still-missing piece are kept, so covered bars
                        // are not replayed again. Duplicate timestamps keep the last bar.
                        var events = historical
                            .Where(b => b.TimestampUtc >= missing.From &&
                                b.TimestampUtc < missing.To &&
                                gaps.Any(g => b.TimestampUtc >= g.From &&
                                    b.TimestampUtc < g.To))
                            .GroupBy(b => b.TimestampUtc).Select(g => g.Last())
                            .Select(b => new ReplayEvent
                            {
                                Kind = ReplayEventKind.RealtimeBar,
                                InstrumentKey = instrument.StableKey,
                                AvailableAtUtc = _time.GetUtcNow(),
                                Bar = b,
                                IsContext = true
                            }).ToArray();
                        // A response with no usable bars is treated as verified empty, with halts
                        // recorded first.
                        if (events.Length == 0)
                        {
                            await RememberVerifiedEmpty(missing.From, missing.To,
                                "IB_VERIFIED_EMPTY");
                        }
                        else
                        {
                            // The whole request group is marked as covered with bars.
                            await Commit(instrument, events,
                                new MarketCoverage(instrument.ConId,
                                    "BARS",
                                    missing.From, missing.To, false,
                                    VerifiedAt: _time.GetUtcNow()),
                                known, token);
                        }
                        count += events.Length;
                        available += events.Length;
                        lock (_taskGate)
                        {
                            // The count is stored with its session start so a rescheduled run can
                            // continue it.
                            _recoveredCounts[instrument.StableKey] = (start, count);
                        }
                    }
                    catch (HistoricalDataNoDataException)
                    {
                        // A no-data response is a verified empty range with its own evidence, not
                        // a failure.
                        await RememberVerifiedEmpty(missing.From, missing.To,
                            "IB_HMDS_NO_DATA");
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are recorded, and the remaining groups in the chunk are
                        // still tried.
                        failed = true;
                        failures.Add($"{missing.From:HH:mm:ss}–{missing.To:HH:mm:ss} UTC: {ex.Message}");
                    }
                }
                // A chunk counts as completed only if every group in it succeeded.
                if (!failed) completed++;
                Report("Checking",
                    $"{completed}/{chunks.Length} intervals checked · {available:N0} bars available.",
                    completed, chunks.Length, window.To);
            }
            finally
            {
                _serial.Release();
            }
        }
        // Any failure ends the pass as Incomplete, reporting the first failure message, and Finish
        // is not reached.
        if (failures.Count > 0)
        {
            Report("Incomplete",
                $"{failures.Count} gap(s) remain. {failures[0]}",
                completed, chunks.Length);
            return;
        }

        Finish();
    }

    /// <summary>
    /// Restores, flushes and queues to the cloud before adding the coverage to known. If any step
    /// throws, the gap stays missing for the next pass.
    /// </summary>
    private async Task Commit(ResolvedInstrument instrument,
        IReadOnlyList<ReplayEvent> events, MarketCoverage coverage,
        List<MarketCoverage> known, CancellationToken token)
    {
        await restore(events, token);
        await archive.FlushAsync(token);
        if (cloud is not null)
        {
            await cloud.QueueRecoveryAsync(instrument, events, coverage, token);
        }
        known.Add(coverage);
    }

    /// <summary>
    /// Paces broker requests. Entries older than ten minutes are dropped, each request comes at
    /// least 2.1 s after the last one, and the same key waits 15 s. Total weight within ten minutes
    /// stays at or below 45. With 45 entries of weight 1 and one more request, used is 46, so
    /// scheduling moves to the oldest entry plus 10 min 20 ms.
    /// </summary>
    private async Task Reserve(string key, int weight, CancellationToken token, Action<DateTimeOffset> waiting)
    {
        var now = _time.GetUtcNow();
        while (_requests.TryPeek(out var old) && old.At <= now.AddMinutes(-10))
        {
            _requests.Dequeue();
        }
        var scheduled = _requests.Count == 0 ? now : _requests.Last().At.AddSeconds(2.1);
        var duplicate = _requests.LastOrDefault(r => r.Key == key);
        if (duplicate.Key is not null && duplicate.At.AddSeconds(15) > scheduled)
        {
            scheduled = duplicate.At.AddSeconds(15);
        }
        var used = _requests.Sum(r => r.Weight) + weight;
        foreach (var request in _requests)
        {
            if (used <= 45) break;
            if (request.At.AddMinutes(10).AddMilliseconds(20) > scheduled)
            {
                scheduled = request.At.AddMinutes(10).AddMilliseconds(20);
            }
            used -= request.Weight;
        }
        if (scheduled > now)
        {
            waiting(scheduled);
            await Task.Delay(scheduled - now, _time, token);
        }
        // The actual time after the delay is what gets recorded.
        _requests.Enqueue((_time.GetUtcNow(), weight, key));
    }

    /// <summary>
    /// Stopping takes precedence over pausing, and a repeated pause returns the pending pause task.
    /// Only _run is cancelled, so a later Resume can restart the work.
    /// </summary>
    public Task PauseAsync()
    {
        lock (_taskGate)
        {
            if (_stopping is not null) return _stopping;
            if (_paused) return _pausing ?? Task.CompletedTask;
            _paused = true;
            return _pausing = PauseCoreAsync(_run, _tasks.Values.ToArray());
        }
    }

    private async Task PauseCoreAsync(CancellationTokenSource run, Task[] tasks)
    {
        await run.CancelAsync();
        // Statuses are republished only after every task has ended, so no run can report over
        // them.
        await Task.WhenAll(tasks);
        SessionRecoveryStatus[] statuses;
        lock (_taskGate) statuses = _statuses.Values.ToArray();
        foreach (var status in statuses)
        {
            Publish(status with
            {
                Stage = "Paused",
                Message = "Recovery paused · saved bars retained · live quotes continue."
            });
        }
    }

    /// <summary>
    /// Resume is refused while the pause is still draining. Every known instrument is rescheduled
    /// with only its extended-session flag kept; other feed preferences revert to defaults.
    /// </summary>
    public void Resume()
    {
        (ResolvedInstrument Instrument, bool Extended)[] roots;
        lock (_taskGate)
        {
            if (_stopping is not null || !_paused) return;
            if (_pausing is not null && !_pausing.IsCompleted)
            {
                throw new InvalidOperationException("Wait for recovery to pause before resuming.");
            }
            _run.Dispose();
            _run = new CancellationTokenSource();
            _paused = false;
            roots = _instruments.Values.Select(i => (i,
                _selections.GetValueOrDefault(i.StableKey).Extended)).ToArray();
        }
        foreach (var (instrument, extended) in roots)
        {
            Schedule(instrument, new QuoteFeedPreferences { ExtendedSessionEnabled = extended });
        }
    }

    public Task StopAsync()
    {
        lock (_taskGate)
        {
            // Every caller receives the same stop task, and later Schedule calls are ignored.
            return _stopping ??= StopCoreAsync();
        }
    }

    private async Task StopCoreAsync()
    {
        await _stop.CancelAsync();
        Task[] work;
        lock (_taskGate)
        {
            work = _tasks.Values.ToArray();
        }
        // No new task can be added once _stopping is set, so this snapshot is final.
        await Task.WhenAll(work);
        _run.Dispose();
        _stop.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private sealed class Deferral(SessionRecoveryService owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // EndDeferral runs at most once per handle, even if the handle is disposed repeatedly
            // or concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.EndDeferral();
            }
        }
    }

    /// <summary>
    /// Invokes the callback synchronously on the reporting thread, so the captured locals in
    /// RecoverAsync update in the order the reports arrive.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> action) : IProgress<T>
    {
        public void Report(T value) => action(value);
    }
}
