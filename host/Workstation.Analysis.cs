using System.Globalization;
using DorneRa.Application.Commercial;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The analysis area: market scan and readouts, market events and index markers, the opportunity
/// scanner, strategy observation and profiles, base-100, audio cues and the session plan. One
/// background watch observes the runtime states twice a second: it prints each audio cue (there is
/// no audio device), keeps the market events and index markers, and ticks the session scheduler.
/// </summary>
public sealed partial class Workstation
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromMilliseconds(500);
    private readonly List<MarketAnalysisEvent> _marketEvents = [];
    private readonly RecentNotificationGuard _tradeCues = new();
    private CancellationTokenSource? _watchStop;
    private Task _watch = Task.CompletedTask;
    private string? _watchFailure;

    public MarketAnalysisService Analysis { get; private set; } = null!;
    public MarketAnalysisObserver MarketObserver { get; private set; } = null!;
    public MarketSessionMarkers SessionMarkers { get; private set; } = null!;
    public Base100ArchiveReplayService Base100Replay { get; private set; } = null!;
    public SqliteStrategyProfileStore StrategyProfiles { get; private set; } = null!;
    public AudioCueCoordinator Audio { get; private set; } = null!;
    /// <summary>session-desk.sqlite: the session plan, its run claims and the workspace presets.</summary>
    public SqliteSessionPlanStore SessionDesk { get; private set; } = null!;
    public SessionTaskScheduler Scheduler { get; private set; } = null!;

    /// <summary>Set by the cloud area when a session desk is shared; alone, this computer executes.</summary>
    public ISessionDeskCloud? SessionDeskCloud { get; set; }

    /// <summary>
    /// The account inputs a strategy observation captures with each decision; set by the order area
    /// (portfolio and trading ledger). Unset, the observation sees an empty portfolio and ledger.
    /// </summary>
    public Func<OrderRiskContext>? ObservationRiskContext { get; set; }

    /// <summary>The trading ledger whose entries and closed trades sound; set by the order area.</summary>
    public Func<TradingLedgerSnapshot>? TradeCueLedger { get; set; }

    partial void CreateAnalysisServices()
    {
        Analysis = new MarketAnalysisService();
        MarketObserver = new MarketAnalysisObserver();
        SessionMarkers = new MarketSessionMarkers(Archive, TimeZoneInfo.Local);
        Base100Replay = new Base100ArchiveReplayService(Archive);
        StrategyProfiles = new SqliteStrategyProfileStore(Path.Combine(DataRoot, SqliteStrategyProfileStore.FileName));
        Audio = new AudioCueCoordinator();
        SessionDesk = new SqliteSessionPlanStore(Path.Combine(DataRoot, "session-desk.sqlite"));
        Scheduler = new SessionTaskScheduler(SessionDesk, (_, _) => Task.CompletedTask, Time,
            observeOccurrence: PrintOccurrenceAsync, executeDetailedOccurrence: RunSessionTaskAsync)
        {
            ExecutionBlock = (rule, manual) => SessionExecutionPolicy.Block(rule, manual,
                SessionDeskCloud?.IsExecutor ?? true, SessionDeskCloud?.ExecutorName)
        };
        _watchStop = new CancellationTokenSource();
        _watch = Task.Run(() => WatchAsync(_watchStop.Token));
        _owned.Add(new AsyncRelease(StopWatchAsync));
    }

    partial void RegisterAnalysisCommands(CommandShell shell)
    {
        RegisterMarketCommands(shell);
        RegisterStrategyCommands(shell);
        RegisterPlanCommands(shell);
    }

    /// <summary>The market events and index markers seen so far, oldest first.</summary>
    public IReadOnlyList<MarketAnalysisEvent> MarketEvents
    {
        get { lock (_marketEvents) return [.. _marketEvents]; }
    }

    private async Task WatchAsync(CancellationToken token)
    {
        WorkspaceLayoutDocument? layout = null;
        var tick = 0L;
        using var timer = new PeriodicTimer(WatchInterval, Time);
        while (await timer.WaitForNextTickAsync(token))
        {
            try
            {
                // The saved audio settings apply once; the market pulse is read again every five seconds.
                if (layout is null) Audio.ApplySettings((layout = await WorkspaceCoordinator.LoadLayoutAsync(token)).Audio);
                else if (tick % 10 == 0) layout = await WorkspaceCoordinator.LoadLayoutAsync(token);
                var now = Time.GetUtcNow();
                var states = Runtime.Snapshot();
                foreach (var state in states)
                {
                    foreach (var cue in Audio.Observe(state, now)) PrintCue(cue);
                    Keep(MarketObserver.Observe(state, now));
                }
                foreach (var cue in Audio.GetDueTimerCues(states, now)) PrintCue(cue);
                MarketObserver.Retain(states.Select(state => state.Instrument.StableKey));
                if (++tick % 2 != 0) continue;
                await foreach (var marker in SessionMarkers.CollectAsync(now, layout.MarketPulse.Items, states, token))
                {
                    Keep([marker]);
                    if (Audio.CreateMarketBellCue(now) is { } bell) PrintCue(bell);
                }
                if (TradeCueLedger is { } ledger) AnnounceTrades(ledger(), now);
                await Scheduler.TickAsync(states, token);
                _watchFailure = null;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception failure)
            {
                // Printed once per distinct failure, so a lasting fault does not flood the console.
                if (_watchFailure != failure.Message) Output.WriteLine($"Background analysis: {failure.Message}");
                _watchFailure = failure.Message;
            }
        }
    }

    private void Keep(IReadOnlyList<MarketAnalysisEvent> events)
    {
        if (events.Count == 0) return;
        lock (_marketEvents)
        {
            _marketEvents.AddRange(events);
            if (_marketEvents.Count > 1000) _marketEvents.RemoveRange(0, _marketEvents.Count - 1000);
        }
    }

    /// <summary>
    /// Each open lot of the ledger sounds once as a trade entry and each closed lot once as a win or
    /// a loss.
    /// </summary>
    private void AnnounceTrades(TradingLedgerSnapshot ledger, DateTimeOffset now)
    {
        var report = TradeAccounting.Build(ledger, new TradeAccountingConfiguration { AssumeFlatBeforeFirstExecution = true }, Program.Version);
        ResolvedInstrument? Instrument(string executionId) =>
            ledger.Executions.FirstOrDefault(item => item.Execution.ExecutionId == executionId)?.Execution.Instrument;
        foreach (var lot in report.OpenLots)
            if (_tradeCues.TryClaim("entry:" + lot.ExecutionId) && Instrument(lot.ExecutionId) is { } instrument
                && Audio.CreateTradeEntryCue(instrument, now) is { } cue)
                PrintCue(cue);
        foreach (var lot in report.ClosedLots)
        {
            var id = lot.OpeningExecutionId + "/" + lot.ClosingExecutionId;
            if (_tradeCues.TryClaim("exit:" + id) && Instrument(lot.ClosingExecutionId) is { } instrument
                && Audio.CreateTradeExitCue(new CompletedTradeClosure(id, ledger.Account, instrument,
                    lot.NetProfit ?? lot.GrossProfit, lot.ClosedAtUtc), now) is { } cue)
                PrintCue(cue);
        }
    }

    /// <summary>The stand-in for the audio device: one line a cue.</summary>
    private void PrintCue(AudioCue cue) => Output.WriteLine(string.Join(' ', new[]
    {
        "audio:", cue.Kind.ToString(), cue.DisplaySymbol,
        cue.SpeechText is { } text ? $"\"{text}\"" : null, cue.SoundPath,
        string.IsNullOrEmpty(cue.VoiceId) ? null : "voice " + cue.VoiceId,
        $"volume {cue.Volume}", cue.TimestampUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
    }.Where(part => !string.IsNullOrEmpty(part))));

    private async ValueTask StopWatchAsync()
    {
        if (_watchStop is null) return;
        await _watchStop.CancelAsync();
        try { await _watch; } catch (OperationCanceledException) { }
        await Scheduler.ShutdownAsync();
        _watchStop.Dispose();
    }

    /// <summary>Releases what an area started, through the composition's owned list.</summary>
    private sealed class AsyncRelease(Func<ValueTask> release) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => release();
    }
}
