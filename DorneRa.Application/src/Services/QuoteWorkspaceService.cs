/*
 * Coordinates a quote workspace on top of the workspace, broker-session and instrument-runtime
 * coordinators. The constructor routes broker market, session, trade and precision callbacks into
 * this service and a MarketOpportunityService, and builds a futures rollover service on the same
 * coordinators. Dashboard and benchmark edits share _futuresRolloverGate and publish a new
 * WorkspaceRolloverState with the revision advanced by one, marked running while the save is under
 * way. Applying a preset validates it, stops the background monitors, unsubscribes, and rewrites
 * preferences, layout and watchlist; when connected it also reruns rollover and resubscribes
 * before the monitors restart. Restored session events go to the archive when it can store them,
 * then into runtime and broker state.
 */
using DorneRa.Application.Coordinators;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using System.Threading.Channels;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    /// <summary>
    /// Upper bounds, in bars, for replaying the archive at startup and for scanning it during
    /// intraday backfill.
    /// </summary>
    private const int StartupArchiveReplayMaxBars = 30_000;
    private const int IntradayBackfillArchiveScanMaxBars = 30_000;
    private readonly WorkspaceCoordinator _workspace;
    private readonly BrokerSessionCoordinator _broker;
    private readonly InstrumentRuntimeCoordinator _runtime;
    private readonly DiagnosticsCoordinator _diagnostics;
    private readonly IMarketDataArchiveReader _marketDataArchiveReader;
    /// <summary>
    /// Each gate is a SemaphoreSlim with one slot, so it works as an async mutex.
    /// _futuresRolloverGate also serializes SaveDashboardAsync and SetIntradayBenchmarkAsync
    /// against each other.
    /// </summary>
    private readonly SemaphoreSlim _futuresRolloverGate = new(1, 1);
    private readonly SemaphoreSlim _intradayBackfillGate = new(1, 1);
    private readonly SemaphoreSlim _acquisitionHoursGate = new(1, 1);
    private readonly SemaphoreSlim _tradeDepthGate = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, InstrumentAcquisitionFeedPlan> _acquisitionFeedPlans =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The byte values carry nothing, so this dictionary and the next act as concurrent sets of
    /// keys that ignore case.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _visibleTradeDepthKeys =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _priceRuleRefreshAttempts =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _acquisitionScheduleRefreshAttempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly FuturesRolloverService _futuresRollover;
    private readonly Func<CancellationToken, Task<MarketScanSettings>> _marketScanSettingsLoader;
    private readonly TimeProvider _timeProvider;
    private CancellationTokenSource? _futuresRolloverMonitorCancellation;
    private CancellationTokenSource? _intradayBackfillMonitorCancellation;
    private Task? _futuresRolloverMonitorTask;
    private Task? _intradayBackfillMonitorTask;
    private CancellationTokenSource? _acquisitionHoursMonitorCancellation;
    private Task? _acquisitionHoursMonitorTask;
    private DateOnly? _lastFuturesRolloverDate;
    /// <summary>
    /// Always replaced as a whole record through Volatile.Write and read through Volatile.Read, so
    /// threads reading RolloverState see a complete, current value.
    /// </summary>
    private WorkspaceRolloverState _rolloverState = WorkspaceRolloverState.Initial;
    private const int TradeLoadBatch = 8192;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _startupLoaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own timing value, so card loads running at the
    /// same time do not see each other's timing.
    /// </summary>
    private readonly AsyncLocal<StartupCardLoadTiming?> _startupCardTiming = new();
    private readonly HashSet<string> _headerSubscriptionKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _liveTapeGate = new();
    private readonly Dictionary<string, PendingTapeConfirmation> _liveTapePending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _liveTapeAttempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as a completed task, so awaiting it before any tape work has been queued finishes at
    /// once.
    /// </summary>
    private Task _liveTapeWorker = Task.CompletedTask;
    private readonly Dictionary<string, (DateTimeOffset At, bool ExtendedSession)> _recentTapeAttempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _sessionBarsGate = new(1, 1);
    private readonly SemaphoreSlim _sessionTradesGate = new(1, 1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SessionLoad> _loadedBars = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SessionLoad> _loadedTrades = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _transactionRecoveryLifetime = new();
    private readonly SemaphoreSlim _transactionRecoveryGate = new(1, 1);
    private readonly Dictionary<string, TransactionRecovery> _transactionRecoveries = [];
    public bool KeepLocalMarketArchives { get; private set; }
    private readonly ITradeEvidenceVerifier? _tradeEvidenceVerifier;

    /// <summary>
    /// Out-of-range layout values are clamped rather than rejected. A sync interval of 5 becomes 10
    /// and one of 600 becomes 300. A retention of 0 days becomes 1.
    /// </summary>
    private void ConfigureMarketCachePolicy(WorkspaceLayoutDocument layout)
    {
        MarketSyncIntervalSeconds = Math.Clamp(layout.MarketSyncIntervalSeconds, 10, 300);
        KeepLocalMarketArchives = layout.KeepLocalMarketArchives;
        LocalMarketRetentionDays = Math.Clamp(layout.LocalMarketRetentionDays, 1, IMarketCloudJournal.MaxLocalRetentionDays);
    }

    private SessionRecoveryService _sessionRecovery;
    public SessionRecoveryService SessionRecovery
    {
        get => _sessionRecovery;
        // The Progress handler moves with the value: it is detached from the old instance before
        // being attached to the new one. A replaced service therefore stops updating history
        // progress, and setting the same instance twice leaves one subscription.
        set
        {
            if (_sessionRecovery is not null) _sessionRecovery.Progress -= OnSessionRecoveryProgress;
            _sessionRecovery = value;
            if (_sessionRecovery is not null) _sessionRecovery.Progress += OnSessionRecoveryProgress;
        }
    }

    /// <summary>
    /// Maps recovery progress onto the runtime's "session-bars" history activity. Complete, Empty,
    /// Incomplete, Waiting and Paused clear it with null. Any other stage publishes covered against
    /// expected slots, the stage name and the resume time.
    /// </summary>
    private void OnSessionRecoveryProgress(SessionRecoveryStatus status)
    {
        _runtime.SetHistoryRetrieval(status.InstrumentKey, "session-bars", status.Stage is "Complete" or "Empty" or "Incomplete" or "Waiting" or "Paused"
            ? null
            : new HistoryRetrievalActivity(status.CoveredSlots, status.ExpectedSlots, status.Stage, status.ResumeAt));
    }

    public MarketOpportunityService Opportunities { get; }
    public void ApplySessionEmptyCoverage(string key, IReadOnlyList<VerifiedEmptyMarketInterval> intervals)
    {
        _runtime.SetVerifiedEmptyIntervals(key, intervals);
    }
    /// <summary>
    /// Runtime and broker state are updated even when the archive reader cannot store events. Bars
    /// go to both runtime and broker, trades only to runtime, and daily bars to runtime one by one
    /// and then to the broker as one batch.
    /// </summary>
    public async Task RestoreSessionEventsAsync(IReadOnlyList<ReplayEvent> events, CancellationToken token)
    {
        // Only archive-store implementations accept restored events; read-only
        // stores skip this step. Events from the local cache are not re-appended.
        if (_marketDataArchiveReader is IMarketDataArchiveStore store)
        {
            // Appends one event at a time in list order, awaiting each. A cancellation or failure
            // stops the loop midway, and the runtime and broker steps below are then not reached.
            foreach (var replayEvent in events.Where(e => e.SourceRecordingId != "LOCAL_CACHE"))
                await store.AppendRestoredEventAsync(replayEvent, token);
        }
        // Each kind is filtered separately, so an event carrying both a bar and a trade is applied
        // as both.
        _runtime.ApplyHistoricalRealtimeBars(events.Where(e => e.Bar is not null).Select(e => e.Bar!).ToArray());
        _broker.ObserveHistoricalBars(events.Where(e => e.Bar is not null).Select(e => e.Bar!));
        _runtime.ApplyHistoricalTradePrints(events.Where(e => e.Trade is not null).Select(e => e.Trade!).ToArray());
        foreach (var daily in events.Where(e => e.DailyBar is not null).Select(e => e.DailyBar!)) _runtime.ApplyDailyBar(daily, true, false);
        _broker.ObserveDailyBars(events.Where(e => e.DailyBar is not null).Select(e => e.DailyBar!), true);
    }
    public WorkspaceRolloverState RolloverState => Volatile.Read(ref _rolloverState);
    /// <summary>
    /// Stays at 60 seconds, and the retention below stays at the journal default, until
    /// ConfigureMarketCachePolicy copies values from a layout.
    /// </summary>
    public int MarketSyncIntervalSeconds { get; private set; } = 60;
    public int LocalMarketRetentionDays { get; private set; } = IMarketCloudJournal.LocalRetentionDays;
    public FuturesRolloverResult LastFuturesRollover { get; private set; } = FuturesRolloverResult.Empty;

    /// <summary>
    /// A missing TimeProvider falls back to the system clock. The archive reader, scan settings
    /// loader and evidence verifier stay null when not given. The broker's callback properties are
    /// overwritten, so whatever callbacks it held before are replaced by this instance's.
    /// </summary>
    public QuoteWorkspaceService(
        WorkspaceCoordinator workspace,
        BrokerSessionCoordinator broker,
        InstrumentRuntimeCoordinator runtime,
        DiagnosticsCoordinator diagnostics,
        IMarketDataArchiveReader? marketDataArchiveReader = null,
        FuturesRolloverOptions? futuresRolloverOptions = null,
        TimeProvider? timeProvider = null,
        MarketScanSettings? marketScanSettings = null,
        Func<CancellationToken, Task<MarketScanSettings>>? marketScanSettingsLoader = null,
        ITradeEvidenceVerifier? tradeEvidenceVerifier = null)
    {
        _tradeEvidenceVerifier = tradeEvidenceVerifier;
        _workspace = workspace;
        _broker = broker;
        _runtime = runtime;
        _diagnostics = diagnostics;
        _marketDataArchiveReader = marketDataArchiveReader;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Deferred history scanning is on unless DORNERA_SCAN_DEFERRED_HISTORY is exactly "0". An
        // unset variable enables it.
        Opportunities = new MarketOpportunityService(marketScanSettings, _timeProvider, 100_000, diagnostics,
            Environment.GetEnvironmentVariable("DORNERA_SCAN_DEFERRED_HISTORY") != "0");
        _marketScanSettingsLoader = marketScanSettingsLoader;
        // From here on, broker precision rejections, market and session updates, trades and loaded
        // session bars call back into this service or its opportunity service.
        _broker.PrecisionRejected =ResetRejectedPrecisionAsync;
        _broker.MarketObserver = Opportunities.Observe;
        _broker.MarketBatchObserver = Opportunities.ObserveBatch;
        _broker.MarketSessionObserver = Opportunities.ObserveSession;
        _broker.TradeObserver = ObserveUnconfirmedTransaction;
        _broker.SessionBarsLoaded = EnsureBarsForAnchorAsync;
        // The rollover service gets the same coordinators and the resolved clock, so both run on
        // one time source.
        _futuresRollover = new FuturesRolloverService(
            workspace,
            broker,
            runtime,
            diagnostics,
            futuresRolloverOptions,
            _timeProvider);
    }

    public BrokerSessionSnapshot Session => _broker.Snapshot;

    public async Task<DashboardLayoutDocument> SaveDashboardAsync(
        DashboardLayoutDocument dashboard,
        long revision,
        CancellationToken cancellationToken = default)
    {
        // The domain validator is the only source of dashboard limits and
        // aliases. Validate before waiting so invalid input cannot block a
        // rollover editor session, and save inside the same gate so rollover
        // refresh cannot replace the layout underneath this editor.
        var validated = DashboardConfiguration.Validate(dashboard);
        await _futuresRolloverGate.WaitAsync(cancellationToken);
        // Tracks whether the running state was published. If the revision check or the layout load
        // fails, the finally leaves the state as it was. Once published, the revision stays
        // advanced even if the save throws. With revision 7 the state becomes (8, running) before
        // saving and (8, not running) afterwards.
        var editing = false;
        try
        {
            RolloverState.RequireRevision(revision);
            var layout = await _workspace.LoadLayoutAsync(cancellationToken);
            Volatile.Write(ref _rolloverState, new WorkspaceRolloverState(revision + 1L, IsRunning: true));
            editing = true;
            await _workspace.SaveLayoutAsync(layout with { Dashboard = validated }, cancellationToken);
            return validated;
        }
        finally
        {
            if (editing)
                Volatile.Write(ref _rolloverState, new WorkspaceRolloverState(revision + 1L, IsRunning: false));
            // A cancelled WaitAsync throws before the try block, so a slot that was never taken is
            // never released.
            _futuresRolloverGate.Release();
        }
    }

    public async Task SetIntradayBenchmarkAsync(
        string instrumentKey,
        string benchmarkKey,
        long revision,
        CancellationToken cancellationToken = default)
    {
        await _futuresRolloverGate.WaitAsync(cancellationToken);
        var editing = false;
        try
        {
            RolloverState.RequireRevision(revision);
            // Both keys are trimmed and upper-cased before lookup, so " es " and "ES" name the
            // same instrument. The source and the target must both have runtime state and must
            // differ.
            var sourceKey = instrumentKey.Trim().ToUpperInvariant();
            var targetKey = benchmarkKey.Trim().ToUpperInvariant();
            var source = _runtime.GetState(sourceKey)?.Instrument;
            var target = _runtime.GetState(targetKey)?.Instrument;
            if (source is null || target is null || sourceKey == targetKey)
                throw new ArgumentException("Choose another instrument present in the workspace as the intraday benchmark.");
            var layout = await _workspace.LoadLayoutAsync(cancellationToken);
            var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
            // Relations saved in the layout are used as they are if at least one has both keys
            // set. Otherwise they are rebuilt from the watchlist by the legacy resolver, starting
            // from an empty list.
            var relations = layout.Benchmarks.Any(relation =>
                    !string.IsNullOrWhiteSpace(relation.SourceInstrumentKey) &&
                    !string.IsNullOrWhiteSpace(relation.BenchmarkInstrumentKey))
                ? layout.Benchmarks
                : LegacyBenchmarkRelationResolver.Resolve([], watchlist);
            // Every relation whose trimmed source matches, ignoring case, is dropped and one new
            // relation is appended, so this source ends with exactly one benchmark.
            var benchmarks = relations
                .Where(relation => !relation.SourceInstrumentKey.Trim().Equals(sourceKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            benchmarks.Add(new BenchmarkRelation
            {
                SourceInstrumentKey = sourceKey,
                BenchmarkInstrumentKey = targetKey,
                BenchmarkDisplaySymbol = target.DisplaySymbol
            });
            // Same revision protocol as SaveDashboardAsync: advance by one and mark running only
            // after all checks and loads have succeeded.
            Volatile.Write(ref _rolloverState, new WorkspaceRolloverState(revision + 1L, IsRunning: true));
            editing = true;
            await SaveLayoutCoreAsync(layout with { Benchmarks = benchmarks }, cancellationToken);
        }
        finally
        {
            if (editing)
                Volatile.Write(ref _rolloverState, new WorkspaceRolloverState(revision + 1L, IsRunning: false));
            _futuresRolloverGate.Release();
        }
    }

    public async Task ApplyPresetAsync(WorkspacePreset preset, CancellationToken cancellationToken = default)
    {
        // Rejects the preset unless its schema version is current, it has at most 500 instruments,
        // and every stable key is non-blank and unique ignoring case. Keys "ES" and "es" count as
        // duplicates.
        if (preset.Layout.SchemaVersion != WorkspaceLayoutDocument.CurrentSchemaVersion ||
            preset.Instruments.Count > 500 ||
            preset.Instruments.Any(instrument => string.IsNullOrWhiteSpace(instrument.StableKey)) ||
            preset.Instruments.Select(instrument => instrument.StableKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != preset.Instruments.Count)
            throw new ArgumentException("Unsupported or invalid workspace preset.");
        // These checks run before any state changes. Pending or running broker operations refuse
        // the preset, and so does a session that is connecting or disconnecting.
        if (GetOperationsSnapshot().Any(operation => operation.State is BrokerOperationState.Pending or BrokerOperationState.Running))
            throw new InvalidOperationException("Wait for the broker operations to finish before changing workspace presets.");
        var connected = Session.State is BrokerConnectionState.Connected;
        if (Session.State is BrokerConnectionState.Connecting or BrokerConnectionState.Disconnecting)
            throw new InvalidOperationException("Wait for the broker connection to settle before changing presets.");
        // Instruments with a ConId of 0 or below are resolved through the broker only when
        // connected. Offline, they are saved as given.
        if (connected && preset.Instruments.Any(instrument => instrument.ConId <= 0))
            preset = await WorkspacePresetContractResolution.ResolveAsync(preset,_broker.ResolveAsync,cancellationToken);
        // From the current window, only position, size, maximized state, desk windows, the reopen
        // flag and the display profile selection are kept. All other window settings come from the
        // preset.
        var current = await _workspace.LoadLayoutAsync(cancellationToken);
        // These are environment choices, not shareable strategy content.
        // Preserve, not override, them after parsing the preset.
        var target = preset.Layout with
        {
            Connection = current.Connection,
            ConnectionProfiles = current.ConnectionProfiles,
            AutoShutdown = current.AutoShutdown,
            Window = preset.Layout.Window with
            {
                X = current.Window.X,
                Y = current.Window.Y,
                Width = current.Window.Width,
                Height = current.Window.Height,
                IsMaximized = current.Window.IsMaximized,
                DeskWindows = current.Window.DeskWindows,
                ReopenWindowsOnStartup = current.Window.ReopenWindowsOnStartup,
                DisplayProfileSelection = current.Window.DisplayProfileSelection
            }
        };
        // Stop the background monitors before changing subscriptions; they are
        // restarted once the preset is applied while still connected.
        await StopIntradayBackfillMonitorAsync();
        await StopAcquisitionHoursMonitorAsync();
        await StopFuturesRolloverMonitorAsync();
        // Any failure from here still reaches the finally. It restarts the monitors only if the
        // session was connected at the start and is still connected, so a session that dropped
        // meanwhile leaves them stopped.
        try
        {
        // Every subscribed instrument is unsubscribed, including ones the preset keeps.
        // Subscriptions are rebuilt later from the saved watchlist.
        if (connected)
            foreach (var state in _runtime.Snapshot().Where(state => state.IsSubscribed))
                await UnsubscribeAsync(state.Instrument.StableKey, cancellationToken);
        foreach (var instrument in preset.Instruments)
        {
            // InstrumentKey is overwritten with the stable key, so saved preferences always carry
            // the key they are stored under, whether they came from the preset or from defaults.
            var preferences = preset.Preferences.GetValueOrDefault(instrument.StableKey) ??
                QuotePreferences.CreateDefault(instrument.StableKey);
            await _workspace.SavePreferencesAsync(
                preferences with { InstrumentKey = instrument.StableKey },
                cancellationToken);
        }
        // Layout first, then watchlist, then RemoveMissingRecordedAsync with the preset's keys.
        // This runs offline as well as online.
        await _workspace.SaveLayoutAsync(target, cancellationToken);
        await SaveWatchlistAsync(preset.Instruments, cancellationToken);
        await RemoveMissingRecordedAsync(
            preset.Instruments.Select(instrument => instrument.StableKey),
            cancellationToken);
        foreach (var instrument in preset.Instruments)
            _runtime.SetInstrumentRole(instrument.StableKey, false);
        ApplyOperationSettings(target.Operations);
        if (connected)
        {
            // The last rollover date is cleared and rollover runs without resubscribing. The
            // watchlist is reloaded afterwards, so subscriptions follow whatever the rollover may
            // have saved rather than the preset's list.
            _lastFuturesRolloverDate = null;
            await RunFuturesRolloverCoreAsync(resubscribeReplacements: false, cancellationToken);
            var instruments = await _workspace.LoadWatchlistAsync(cancellationToken);
            foreach (var instrument in instruments)
                await SubscribeAsync(instrument, cancellationToken);
            await SubscribeMarketPulseAsync(target.MarketPulse, cancellationToken, force: false);
            await RefreshHeaderSubscriptionsAsync(cancellationToken);
            // Layout and watchlist are read again after subscribing, so benchmark relations are
            // applied to the saved state.
            var savedLayout = await _workspace.LoadLayoutAsync(cancellationToken);
            instruments = await _workspace.LoadWatchlistAsync(cancellationToken);
            await ApplyBenchmarkRelationsAsync(savedLayout, instruments, cancellationToken);
        }
        }
        finally
        {
            if (connected && Session.State is BrokerConnectionState.Connected)
            {
                StartIntradayBackfillMonitor();
                StartAcquisitionHoursMonitor();
                StartFuturesRolloverMonitor();
            }
        }
    }

    /// <summary>
    /// Runs the shared initialization with no card callbacks. The progressive variant below passes
    /// one callback to show the cards and one to report each card with two integer arguments.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        InitializeCoreAsync(null, null, cancellationToken);

    public Task InitializeProgressivelyAsync(
        Func<IReadOnlyList<InstrumentRuntimeState>, Task> showCards,
        Func<InstrumentRuntimeState, int, int, Task> reportCard,
        CancellationToken cancellationToken = default) =>
        InitializeCoreAsync(showCards, reportCard, cancellationToken);
}
