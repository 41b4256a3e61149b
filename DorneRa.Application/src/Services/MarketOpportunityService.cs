/*
 * Serializes every change to one market-opportunity engine through a bounded channel read by a
 * single background task, so engine calls never run concurrently. The public observe and configure
 * methods only enqueue delegates. The worker runs each delegate under a lock that the snapshot
 * getter also takes, so readers see the engine between inputs and never mid-update. A failure
 * reason is set once, by an overflow, an explicit stop or a throwing input; after that, later
 * posts are refused and every snapshot is overlaid as excluded. Optional diagnostics receive
 * queue-depth warnings, minute health summaries and readiness transitions, and a static helper
 * separately decides whether an instrument's session is open.
 */
namespace DorneRa.Application.Services;

using System.Threading.Channels;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

/// <summary>
/// Owns the only writer of the pure market-opportunity engine. Market events enqueue ordered
/// inputs; the UI only observes immutable snapshots. Queue overflow is a deterministic blocker
/// rather than a silent drop.
/// </summary>
public sealed class MarketOpportunityService : IAsyncDisposable
{
    /// <summary>
    /// Holds engine mutations in arrival order; the worker is its only reader, so delegates run one
    /// at a time and in the order they were posted.
    /// </summary>
    private readonly Channel<Action<MarketOpportunityEngine>> _queue;
    /// <summary>
    /// Taken by the worker around each delegate and by Snapshot, so a snapshot never sees a
    /// half-applied input.
    /// </summary>
    private readonly object _gate = new();
    private readonly MarketOpportunityEngine _engine;
    private readonly Task _worker;
    private readonly TimeProvider _time;
    /// <summary>
    /// Last readiness text reported per key ('context' plus each instrument key), so only changes
    /// are recorded; it is touched only from the worker's readiness step.
    /// </summary>
    private readonly Dictionary<string, string> _readiness = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// First failure reason; once it is non-null it never changes back, and Post rejects all
    /// further input.
    /// </summary>
    private string? _failure;
    private readonly DorneRa.Application.Coordinators.DiagnosticsCoordinator? _diagnostics;
    private DateTimeOffset _nextDiagnosticUtc = DateTimeOffset.MinValue;
    private readonly int _capacity;
    /// <summary>
    /// _queueHigh is a 0/1 latch, so the high-depth warning fires once per excursion above half
    /// capacity.
    /// </summary>
    private int _maxDepth, _queueHigh;
    private int _failureRecorded;
    /// <summary>
    /// Counts inputs since the last health report and is reset to zero each time one is written.
    /// </summary>
    private long _processed;
    private DateTimeOffset _lastEventUtc, _nextHealthUtc;
    private static readonly TimeSpan HealthInterval = TimeSpan.FromMinutes(1);

    public MarketOpportunityService(
        MarketScanSettings? settings = null,
        TimeProvider? time = null,
        int capacity = 100_000,
        DorneRa.Application.Coordinators.DiagnosticsCoordinator? diagnostics = null,
        bool deferHistoricalRecompute = false)
    {
        _time = time ?? TimeProvider.System;
        _engine = new MarketOpportunityEngine(settings, deferHistoricalRecompute);
        _diagnostics = diagnostics;
        _capacity = capacity;
        // TryWrite on a full bounded channel returns false rather than waiting, and Post turns
        // that into a scan failure; the Wait mode only affects awaited writes.
        _queue = Channel.CreateBounded<Action<MarketOpportunityEngine>>(
            new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            });
        // The worker starts here, so inputs posted right after construction are consumed without a
        // separate start call.
        _worker = Task.Run(RunAsync);
    }

    public void Observe(ReplayEvent item)
    {
        Post(engine =>
        {
            engine.OnEvent(item);
            // Runs on the worker, so the lag timestamp follows the last applied event, not the
            // last posted one.
            _lastEventUtc = item.AvailableAtUtc;
        });
    }

    public void ObserveBatch(IReadOnlyList<ReplayEvent> items)
    {
        if (items.Count == 0)
            return;
        Post(engine =>
        {
            foreach (var item in items)
            {
                engine.OnEvent(item);
                _lastEventUtc = item.AvailableAtUtc;
            }
            // The worker adds one per delegate, so adding Count minus one makes a batch of 5
            // events count as 5 processed inputs rather than 1.
            Interlocked.Add(ref _processed, items.Count - 1);
        });
    }

    public void ObserveSession(BrokerSessionSnapshot session)
        => Post(engine => engine.SetSession(session));

    /// <summary>Stops new opportunity credit and leaves no actionable state behind.</summary>
    public void Stop(string reason)
    {
        // Only stores the reason; delegates already queued still run, while new input is refused
        // by Post and Snapshot marks everything excluded.
        Fail(reason, "stop");
    }

    /// <summary>Returns only after every earlier queued market event has been applied.</summary>
    public Task DrainAsync()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The marker delegate only completes the task; because the worker runs delegates in order,
        // completion means everything queued before it has run. It writes directly rather than
        // through Post, so a full queue faults only this task and does not stop the scan.
        if (!_queue.Writer.TryWrite(_ => done.TrySetResult()))
            done.TrySetException(new InvalidOperationException("Market scan queue is full or closed."));
        return done.Task;
    }

    public Task ConfigureAsync(MarketScanSettings settings)
    {
        // Settings are validated on the caller's thread before anything is queued, and the
        // returned value is what the engine receives.
        settings = MarketOpportunityEngine.Validate(settings);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(engine =>
        {
            try
            {
                engine.Configure(settings);
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
                // Rethrowing lets the worker's catch call Fail, so settings the engine rejects
                // also stop the scan, while the caller sees the same exception through the task.
                throw;
            }
        }))
            done.TrySetException(new InvalidOperationException(_failure ?? "Market scan is closed."));
        return done.Task;
    }

    public MarketOpportunitySnapshot Snapshot
    {
        get
        {
            MarketOpportunitySnapshot snapshot;
            lock (_gate)
            {
                snapshot = _engine.Snapshot(_time.GetUtcNow());
                // On failure the snapshot is rewritten: a scan-stopped blocker goes first, every
                // opportunity becomes Excluded with a single reason, and the futures row is
                // excluded with the stop reason prepended, so nothing looks actionable.
                if (_failure is not null)
                {
                    snapshot = snapshot with
                    {
                        Message = "Market scan stopped: " + _failure + " Restart DorneRa to rebuild its context.",
                        Blockers =
                        [
                            new MarketScanBlocker("scan-stopped", "", "Market scan stopped: " + _failure),
                            .. snapshot.Blockers,
                        ],
                        Opportunities = snapshot.Opportunities.Select(row => row with
                        {
                            State = MarketOpportunityState.Excluded,
                            Reasons = ["Market scan failed"],
                        }).ToArray(),
                        Futures = snapshot.Futures with
                        {
                            State = MarketOpportunityState.Excluded,
                            Reasons = [$"Market scan stopped: {_failure}", .. snapshot.Futures.Reasons],
                        },
                    };
                }
            }
            return snapshot;
        }
    }

    private bool Post(Action<MarketOpportunityEngine> action)
    {
        // Once a failure is stored, input is dropped here and false is returned without queueing.
        if (Volatile.Read(ref _failure) is { } failed)
            return false;
        if (!_queue.Writer.TryWrite(action))
        {
            // A refused write stops the scan; because Fail keeps the first reason, an earlier stop
            // reason survives.
            Fail("The ordered input queue overflowed or closed; no signal is executable.", "queue-overflow");
            return false;
        }
        if (_diagnostics is not null) ObserveDepth(_queue.Reader.Count);
        return true;
    }

    private void ObserveDepth(int depth)
    {
        if (depth > Volatile.Read(ref _maxDepth)) Volatile.Write(ref _maxDepth, depth);
        // With the default capacity of 100,000, the warning fires when depth reaches 50,000 and
        // re-arms only after depth drops below 25,000, so depth hovering near half capacity yields
        // one warning.
        if (depth >= _capacity / 2 && Interlocked.CompareExchange(ref _queueHigh, 1, 0) == 0)
        {
            Record(BrokerDiagnosticSeverity.Warning, "market-scan-queue", $"Trading: market scan input queue at {depth:N0} of {_capacity:N0}; the scan stops if it fills.", new { Event = "queue-high", Depth = depth, Capacity = _capacity, LastEventUtc = _lastEventUtc });
        }
        else if (depth < _capacity / 4) Volatile.Write(ref _queueHigh, 0);
    }

    private void Fail(string reason, string cause, Exception? exception = null)
    {
        // Only the first reason is kept; later calls leave it unchanged.
        Interlocked.CompareExchange(ref _failure, reason, null);
        // The stopped diagnostic is emitted at most once, even when Fail is reached from several
        // threads or causes.
        if (_diagnostics is null || Interlocked.Exchange(ref _failureRecorded, 1) == 1) return;
        Record(BrokerDiagnosticSeverity.Error, "market-scan-stopped", "Trading: market scan stopped: " + reason, new
        {
            Event = "stopped", Cause = cause, Reason = reason, Depth = _queue.Reader.Count, Capacity = _capacity,
            MaxDepth = Volatile.Read(ref _maxDepth), Processed = Interlocked.Read(ref _processed), LastEventUtc = _lastEventUtc,
            Exception = exception?.ToString(),
        });
    }

    private void Record(BrokerDiagnosticSeverity severity, string source, string message, object payload)
    {
        var diagnostic = new IBrokerDiagnosticsEvent
        {
            TimestampUtc = _time.GetUtcNow(), Severity = severity,
            Kind = BrokerDiagnosticKind.MarketData,
            Source = source, Message = message, Payload = System.Text.Json.JsonSerializer.Serialize(payload),
        };
        // Not awaited, so the caller, possibly the worker holding the lock, does not wait for the
        // sink, and RecordSafelyAsync swallows sink errors.
        _ = RecordSafelyAsync(diagnostic);
    }

    private async Task RecordSafelyAsync(IBrokerDiagnosticsEvent entry)
    {
        try { await _diagnostics!.RecordAsync(entry); }
        catch { /* diagnostics sink failure must not block market input */ }
    }

    private void RecordHealth(DateTimeOffset now)
    {
        if (now < _nextHealthUtc)
            return;
        // The first call only schedules the next report one minute out, so the first report covers
        // a full interval.
        var first = _nextHealthUtc == default;
        _nextHealthUtc = now + HealthInterval;
        if (first)
            return;

        var depth = _queue.Reader.Count;
        // Peak restarts from the current depth and the processed count from zero, so each report
        // covers one interval.
        var peak = Interlocked.Exchange(ref _maxDepth, depth);
        var processed = Interlocked.Exchange(ref _processed, 0);
        // Lag is wall time minus the availability time of the last applied event, in seconds to
        // one decimal; it stays null until an event has been applied.
        var lag = _lastEventUtc == default ? (double?)null : StableNumerics.Round((now - _lastEventUtc).TotalSeconds, 1);
        Record(
            BrokerDiagnosticSeverity.Info,
            "market-scan-queue",
            $"Trading: market scan processed {processed:N0} inputs in the last minute; queue {depth:N0} (peak {peak:N0}) of {_capacity:N0}; lag {lag?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} s.",
            new { Event = "health", Depth = depth, MaxDepth = peak, Capacity = _capacity, Processed = processed, LagSeconds = lag, LastEventUtc = _lastEventUtc });
    }

    private async Task RunAsync()
    {
        await foreach (var action in _queue.Reader.ReadAllAsync())
        {
            try
            {
                MarketOpportunitySnapshot? diagnostic = null;
                lock (_gate)
                {
                    action(_engine);
                    Interlocked.Increment(ref _processed);
                    if (_diagnostics is not null) RecordHealth(_time.GetUtcNow());
                    // A readiness snapshot is captured at most once per second, inside the lock so
                    // it is consistent, but recorded after the lock is released.
                    if (_diagnostics is not null && _time.GetUtcNow() >= _nextDiagnosticUtc)
                    {
                        _nextDiagnosticUtc = _time.GetUtcNow().AddSeconds(1);
                        diagnostic = _engine.Snapshot(_time.GetUtcNow());
                    }
                }
                if (diagnostic is not null)
                {
                    // Awaited inline, so a slow sink delays the next queued input, but a sink
                    // exception cannot fail it.
                    try { await RecordReadinessAsync(diagnostic); }
                    catch { /* diagnostics sink failure must not block market input */ }
                }
            }
            catch (Exception ex)
            {
                // A throwing input stops the scan, but the loop keeps reading, so delegates
                // already queued still run.
                Fail(ex.Message, "event-failed", ex);
            }
        }
    }

    private async Task RecordReadinessAsync(MarketOpportunitySnapshot snapshot)
    {
        // Context identity is the joined blocker codes and instrument keys; messages are left out,
        // so a changed message alone does not trigger a new record.
        var contextState = string.Join("|", snapshot.Blockers.Select(b => $"{b.Code}:{b.InstrumentKey}"));
        if (_readiness.GetValueOrDefault("context") != contextState)
        {
            _readiness["context"] = contextState;
            await _diagnostics!.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = snapshot.AsOfUtc,
                Severity = snapshot.Blockers.Count == 0 ? BrokerDiagnosticSeverity.Info : BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.MarketData,
                Source = "market-scan-readiness",
                Message = snapshot.Blockers.Count == 0 ? "Trading: market context available." : "Trading: " + string.Join("; ", snapshot.Blockers.Select(b => b.Message)),
                Payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Event = "context-transition",
                    Blockers = snapshot.Blockers,
                    SourceKey = snapshot.Futures.Source?.StableKey,
                    BenchmarkKey = snapshot.Futures.Benchmark?.StableKey,
                    RulesVersion = snapshot.Futures.RulesVersion,
                    Connected = snapshot.Connected,
                }),
            });
        }

        foreach (var row in snapshot.Opportunities)
        {
            // An instrument is re-reported only when its session state, signal state or reasons
            // change.
            var state = $"{row.SessionState}|{row.State}|{string.Join('|', row.Reasons)}";
            if (_readiness.GetValueOrDefault(row.InstrumentKey) == state)
                continue;
            _readiness[row.InstrumentKey] = state;
            await _diagnostics!.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = snapshot.AsOfUtc,
                Severity = BrokerDiagnosticSeverity.Info,
                Kind = BrokerDiagnosticKind.MarketData,
                Source = "market-scan-readiness",
                InstrumentKey = row.InstrumentKey,
                Message = $"{row.Symbol}: session {row.SessionState}; signal {row.State}; {string.Join("; ", row.Reasons)}",
                Payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Event = "instrument-transition",
                    row.InstrumentKey,
                    SessionState = row.SessionState.ToString(),
                    State = row.State.ToString(),
                    Reasons = row.Reasons,
                    SourceKey = snapshot.Futures.Source?.StableKey,
                    BenchmarkKey = snapshot.Futures.Benchmark?.StableKey,
                    snapshot.Settings.MaximumQuoteAgeSeconds,
                    Liquidity = row.CurrentInput?.Liquidity,
                    row.Strength,
                    TrendEvidence = row.TrendEvidence,
                }),
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer ends ReadAllAsync once queued delegates are drained, so awaiting
        // the worker waits for them; later posts fail TryWrite and mark the scan failed.
        _queue.Writer.TryComplete();
        await _worker;
    }
}

/// <summary>Thin compatibility helper over the pure domain session resolver.</summary>
public static class MarketSessionEligibility
{
    /// <summary>
    /// Stocks use liquid hours and regular windows, and every other security type uses trading
    /// hours. An unresolved time zone or empty hours gives Unknown. Closed needs either windows for
    /// the local date or an explicit CLOSED entry for that date in the hours text; otherwise the
    /// result is Unknown.
    /// </summary>
    public static MarketSessionState Resolve(ResolvedInstrument instrument, DateTimeOffset now)
    {
        var zone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId);
        if (zone is null) return MarketSessionState.Unknown;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // The local calendar date in the instrument's zone selects the schedule row, while window
        // bounds are compared against now as instants.
        var date = DateOnly.FromDateTime(local.DateTime);
        var regular = instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase);
        var hours = regular ? instrument.LiquidHours : instrument.TradingHours;
        if (string.IsNullOrWhiteSpace(hours)) return MarketSessionState.Unknown;
        var windows = regular
            ? MarketSessionResolver.GetRegularSessionWindows(instrument, date)
            : MarketSessionResolver.GetTradingSessionWindows(instrument, date);
        if (windows.Any(window => now >= window.StartUtc && now < window.EndUtc)) return MarketSessionState.Open;
        // Futures trading weeks can start Sunday evening. A Monday-dated row from the IB schedule
        // therefore remains in force through early Tuesday morning ET; it must not become Unknown.
        // Stock liquid-hours are daily, so they are not reinterpreted this way.
        if (!regular && MarketSessionResolver.GetTradingSessionWindows(instrument, date.AddDays(-1))
                .Any(window => now >= window.StartUtc && now < window.EndUtc))
            return MarketSessionState.Open;
        // Windows that exist but do not contain now mean the market is between sessions, so
        // Closed; a date with no windows and no CLOSED marker is not known to be closed.
        return windows.Count > 0 || hours.Contains($"{date:yyyyMMdd}:CLOSED", StringComparison.OrdinalIgnoreCase)
            ? MarketSessionState.Closed : MarketSessionState.Unknown;
    }
}
