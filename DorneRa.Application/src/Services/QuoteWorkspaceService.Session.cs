using System.Diagnostics;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The workspace entry points: stores, connection, instrument lookup, subscriptions and the
/// offline initialization that fills the cards from the local archive.
/// </summary>
public sealed partial class QuoteWorkspaceService
{
    private readonly IntradayTapeBackfillLog _liveTape = new();
    private readonly StartupCatchUp _startupCatchUp = new();

    public StartupCardLoading? LastStartupCardLoading { get; private set; }

    public async Task<WorkspaceLayoutDocument> LoadLayoutAsync(CancellationToken cancellationToken = default) =>
        await _workspace.LoadLayoutAsync(cancellationToken);

    /// <summary>
    /// Saved inside the rollover gate, so a rollover refresh cannot replace the layout while it is
    /// written.
    /// </summary>
    public async Task SaveLayoutAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken = default)
    {
        await _futuresRolloverGate.WaitAsync(cancellationToken);
        try
        {
            await SaveLayoutCoreAsync(document, cancellationToken);
        }
        finally
        {
            _futuresRolloverGate.Release();
        }
    }

    /// <summary>
    /// Callers hold the rollover gate. The layout settings the service keeps (cache policy,
    /// operation settings, benchmark relations) follow the saved document.
    /// </summary>
    private async Task SaveLayoutCoreAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken)
    {
        await _workspace.SaveLayoutAsync(document, cancellationToken);
        ConfigureMarketCachePolicy(document);
        ApplyOperationSettings(document.Operations);
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        await ApplyBenchmarkRelationsAsync(document, watchlist, cancellationToken);
    }

    public async Task<IReadOnlyList<ResolvedInstrument>> LoadWatchlistAsync(CancellationToken cancellationToken = default) =>
        await _workspace.LoadWatchlistAsync(cancellationToken);

    /// <summary>
    /// The runtime follows at once: added instruments enter it, removed ones are unsubscribed and
    /// leave unless the market pulse holds them. While the workspace runs, its acquisition-hours
    /// check subscribes the added ones now; a preset and the start subscribe after their rollover.
    /// </summary>
    public async Task SaveWatchlistAsync(IReadOnlyList<ResolvedInstrument> instruments, CancellationToken cancellationToken = default)
    {
        var pulse = (await _workspace.LoadLayoutAsync(cancellationToken)).MarketPulse.Normalize().Items.Select(item => item.ResolvedInstrumentKey);
        var leaving = (await _workspace.LoadWatchlistAsync(cancellationToken)).Select(instrument => instrument.StableKey)
            .Except(instruments.Select(instrument => instrument.StableKey).Concat(pulse), StringComparer.OrdinalIgnoreCase).ToArray();
        var added = instruments.Where(instrument => _runtime.GetState(instrument.StableKey) is null).ToArray();
        await _workspace.SaveWatchlistAsync(instruments, cancellationToken);
        foreach (var key in leaving.Where(key => _runtime.GetState(key) is { IsSubscribed: true }))
            await UnsubscribeAsync(key, cancellationToken);
        await RemoveMissingRecordedAsync(_runtime.Snapshot().Select(state => state.Instrument.StableKey).Except(leaving, StringComparer.OrdinalIgnoreCase), cancellationToken);
        foreach (var instrument in added)
            _runtime.EnsureInstrument(instrument, await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken)
                ?? QuotePreferences.CreateDefault(instrument.StableKey), subscribed: false);
        if (_acquisitionHoursMonitorTask is not null)
            await ReconcileAcquisitionHoursAsync(added.Select(instrument => instrument.StableKey).ToArray(), cancellationToken);
    }

    /// <summary>The session opens with the history queues drained, then the workspace starts.</summary>
    public async Task ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default)
    {
        await _broker.ConnectAsync(options, cancellationToken);
        await StartAsync(cancellationToken);
    }

    public Task OpenStartupSessionAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default) =>
        _broker.OpenStartupSessionAsync(options, cancellationToken);

    public Task SubscribeForStartupAsync(Func<Task> contractsReady, CancellationToken cancellationToken = default) =>
        StartAsync(cancellationToken, contractsReady);

    /// <summary>
    /// The monitors stop first, because their ticks call into the broker; header subscriptions are
    /// forgotten so a reconnect subscribes them again.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await StopIntradayBackfillMonitorAsync();
        await StopAcquisitionHoursMonitorAsync();
        await StopFuturesRolloverMonitorAsync();
        lock (_headerSubscriptionKeys)
            _headerSubscriptionKeys.Clear();
        await DisconnectCoreAsync(cancellationToken);
    }

    public Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default) =>
        _broker.SearchAsync(query, cancellationToken);

    public Task<ResolvedInstrument> ResolveAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default) =>
        _broker.ResolveAsync(instrument, cancellationToken);

    public Task<IReadOnlyList<ResolvedInstrument>> FindFutureChainAsync(ResolvedInstrument seed, CancellationToken cancellationToken = default) =>
        _broker.FindFutureChainAsync(seed, cancellationToken);

    /// <summary>
    /// Serialized with unsubscribes and depth toggles on the trade-depth gate; the session bars and
    /// trades are warmed from the archive before the broker request.
    /// </summary>
    public async Task<BrokerSubscriptionResult> SubscribeAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default)
    {
        await _tradeDepthGate.WaitAsync(cancellationToken);
        try
        {
            return await SubscribeInstrumentLockedAsync(instrument, cancellationToken, warmSession: true);
        }
        finally
        {
            _tradeDepthGate.Release();
        }
    }

    public Task SetRealAccountApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        _broker.SetRealAccountApiWritesEnabledAsync(expectedConnection, expectedAccounts, enabled, cancellationToken);

    public Task SetApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        _broker.SetApiWritesEnabledAsync(expectedConnection, expectedAccounts, enabled, cancellationToken);

    public void ConfigureDiagnosticRecording(DebugWindowSettings settings) => _diagnostics.ConfigureRecording(settings);

    public IReadOnlyList<MarketCaptureQueueSnapshot> GetCaptureHealth() => _broker.GetMarketCaptureHealth();

    /// <summary>
    /// Offline start: the saved watchlist enters the runtime unsubscribed, cards are shown, then each
    /// card is filled from the local archive (daily bars, session bars, one-minute history and
    /// trades) and reported in order. The timings are kept in LastStartupCardLoading.
    /// </summary>
    private async Task InitializeCoreAsync(
        Func<IReadOnlyList<InstrumentRuntimeState>, Task>? showCards,
        Func<InstrumentRuntimeState, int, int, Task>? reportCard,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var loading = new StartupCardLoading();
        var layout = await _workspace.LoadLayoutAsync(cancellationToken);
        ConfigureMarketCachePolicy(layout);
        ApplyOperationSettings(layout.Operations);
        if (_marketScanSettingsLoader is not null)
            await Opportunities.ConfigureAsync(await _marketScanSettingsLoader(cancellationToken));
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        foreach (var instrument in watchlist)
        {
            var preferences = await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken)
                ?? QuotePreferences.CreateDefault(instrument.StableKey);
            _runtime.EnsureInstrument(instrument, preferences, subscribed: false);
            foreach (var capability in await _workspace.LoadBrokerCapabilitiesAsync(instrument.StableKey, cancellationToken))
                _runtime.ApplyBrokerCapability(capability);
        }
        var stage = Stopwatch.GetTimestamp();
        _runtime.SetBenchmarks(LegacyBenchmarkRelationResolver.Resolve(layout.Benchmarks, watchlist));
        loading.BenchmarksMs = Stopwatch.GetElapsedTime(stage).TotalMilliseconds;

        // System instruments are never shown as cards.
        var cards = watchlist
            .Select(instrument => _runtime.GetState(instrument.StableKey))
            .OfType<InstrumentRuntimeState>()
            .Where(state => !state.IsSystemInstrument)
            .ToArray();
        if (showCards is not null)
            await showCards(cards);

        // Daily bars of every card are read in one pass over the archive dates.
        stage = Stopwatch.GetTimestamp();
        var dailyBars = await ReadRecentDailyBarsForStartupAsync(watchlist, _marketDataArchiveReader, cancellationToken);
        foreach (var bars in dailyBars.Values)
            foreach (var bar in RecentDailyBars(bars))
                _runtime.ApplyDailyBar(bar, true, false);
        loading.DailyBarsReadMs = Stopwatch.GetElapsedTime(stage).TotalMilliseconds;

        for (var i = 0; i < cards.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var instrument = cards[i].Instrument;
            var timing = await LoadStartupCardAsync(instrument, cancellationToken);
            var reported = new StartupStageStopwatch(Stopwatch.GetTimestamp());
            if (reportCard is not null && _runtime.GetState(instrument.StableKey) is { } state)
                await reportCard(state, i + 1, cards.Length);
            timing.ScreenUpdateMs = BeginStartupCardStage(ref reported);
            timing.TotalMs += timing.ScreenUpdateMs;
            loading.Cards.Add(timing);
        }
        loading.TotalMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        LastStartupCardLoading = loading;
    }

    /// <summary>
    /// Fills one card from the archive and marks it loaded, so the subscription at connect time
    /// does not read the same history again.
    /// </summary>
    private async Task<StartupCardLoadTiming> LoadStartupCardAsync(ResolvedInstrument instrument, CancellationToken cancellationToken)
    {
        var timing = new StartupCardLoadTiming { InstrumentKey = instrument.StableKey, Symbol = instrument.DisplaySymbol };
        var started = Stopwatch.GetTimestamp();
        var stage = new StartupStageStopwatch(started);
        _startupCardTiming.Value = timing;
        try
        {
            var warm = ShouldWarmSession(instrument);
            if (warm)
                await EnsureSessionBarsAsync(instrument, cancellationToken);
            timing.SessionBarsMs = BeginStartupCardStage(ref stage);
            _runtime.ApplyHistoricalBars(await LoadRecentHistoricalBarsForStartupAsync(instrument, cancellationToken));
            timing.HistoryMs = BeginStartupCardStage(ref stage);
            await EnsureSessionTradesAsync(instrument, warm, cancellationToken);
            timing.TradesMs = BeginStartupCardStage(ref stage);
            _startupLoaded[instrument.StableKey] = true;
        }
        finally
        {
            _startupCardTiming.Value = null;
        }
        timing.TotalMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        return timing;
    }

    /// <summary>
    /// With history, the card's archived daily and one-minute bars are applied after subscribing,
    /// unless initialization already loaded them. Without, the instrument joins the startup
    /// catch-up, which the intraday monitor replays and backfills later.
    /// </summary>
    private async Task<BrokerSubscriptionResult> SubscribeWithHistoryAsync(
        ResolvedInstrument instrument,
        bool historyAsync,
        CancellationToken cancellationToken)
    {
        if (!historyAsync)
            _startupCatchUp.Add(instrument);
        BrokerSubscriptionResult result;
        await _tradeDepthGate.WaitAsync(cancellationToken);
        try
        {
            result = await SubscribeInstrumentLockedAsync(instrument, cancellationToken, warmSession: historyAsync);
        }
        finally
        {
            _tradeDepthGate.Release();
        }
        if (historyAsync && !_startupLoaded.ContainsKey(instrument.StableKey))
        {
            foreach (var bar in await LoadRecentDailyBarsForStartupAsync(instrument, cancellationToken))
                _runtime.ApplyDailyBar(bar, true, false);
            _runtime.ApplyHistoricalBars(await LoadRecentHistoricalBarsForStartupAsync(instrument, cancellationToken));
            _startupLoaded[instrument.StableKey] = true;
        }
        return result;
    }

    /// <summary>
    /// Removed instruments are recorded as no longer present before they leave the runtime, so the
    /// recording ends their context. System instruments (market pulse, header) stay.
    /// </summary>
    private async Task RemoveMissingRecordedAsync(IEnumerable<string> keys, CancellationToken cancellationToken)
    {
        var retained = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        foreach (var state in _runtime.Snapshot())
        {
            if (state.IsSystemInstrument)
            {
                retained.Add(state.Instrument.StableKey);
                continue;
            }
            if (retained.Contains(state.Instrument.StableKey))
                continue;
            await _broker.RecordRuntimeContextAsync(state.Instrument, false, cancellationToken, false);
            _startupLoaded.TryRemove(state.Instrument.StableKey, out _);
        }
        _runtime.RemoveMissing(retained);
    }

    /// <summary>
    /// Subscribes each enabled market pulse role that is not already streaming (every role when
    /// forced). Indices are found by search, gold and oil through IB's futures chain, the others
    /// by resolving their contract. A role that cannot be resolved is logged and skipped; the
    /// resolved keys are written back into the layout.
    /// </summary>
    private async Task SubscribeMarketPulseAsync(
        MarketPulseLayoutDocument marketPulse,
        CancellationToken cancellationToken,
        bool force = false)
    {
        var pulse = marketPulse.Normalize();
        if (!pulse.IsVisible || Session.State != BrokerConnectionState.Connected)
            return;
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        var items = new List<MarketPulseItemDefinition>(pulse.Items.Count);
        foreach (var item in pulse.Items)
        {
            if (!item.Enabled
                || !force && item.ResolvedInstrumentKey.Length > 0 && _runtime.GetState(item.ResolvedInstrumentKey) is { IsSubscribed: true })
            {
                items.Add(item);
                continue;
            }
            var instrument = item.Role switch
            {
                MarketPulseRole.Cac40 => await TryResolveMarketPulseSearchAsync("CAC40", item.Role, cancellationToken),
                MarketPulseRole.DowJones => await TryResolveMarketPulseSearchAsync("INDU", item.Role, cancellationToken),
                MarketPulseRole.Gold => await TryResolveMarketPulseFutureAsync("GC", "COMEX", cancellationToken),
                MarketPulseRole.Oil => await TryResolveMarketPulseFutureAsync("CL", "NYMEX", cancellationToken),
                MarketPulseRole.EurUsd => await TryResolveMarketPulseSeedAsync(new ResolvedInstrument
                {
                    Symbol = "EUR", DisplaySymbol = "EUR.USD", SecurityType = "CASH", Exchange = "IDEALPRO", Currency = "USD"
                }, cancellationToken),
                MarketPulseRole.Bitcoin => await TryResolveMarketPulseSeedAsync(new ResolvedInstrument
                {
                    Symbol = "BTC", DisplaySymbol = "BTC", SecurityType = "CRYPTO", Exchange = "PAXOS", Currency = "USD"
                }, cancellationToken),
                _ => null
            };
            if (instrument is null)
            {
                await RecordMarketPulseDiagnosticAsync(item.Role, "No contract resolved; the role stays empty.", BrokerDiagnosticSeverity.Warning, cancellationToken);
                items.Add(item);
                continue;
            }
            // A pulse instrument the user also watches keeps its card role.
            var watched = watchlist.Any(entry => entry.StableKey.Equals(instrument.StableKey, StringComparison.OrdinalIgnoreCase));
            var preferences = await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken)
                ?? QuotePreferences.CreateDefault(instrument.StableKey);
            _runtime.EnsureInstrument(instrument, preferences, subscribed: false, isSystemInstrument: !watched);
            await SubscribeAsync(instrument, cancellationToken);
            items.Add(item with { ResolvedInstrumentKey = instrument.StableKey });
        }
        if (items.SequenceEqual(pulse.Items))
            return;
        var layout = await _workspace.LoadLayoutAsync(cancellationToken);
        await _workspace.SaveLayoutAsync(layout with { MarketPulse = pulse with { Items = items } }, cancellationToken);
    }

    /// <summary>Null when the contract cannot be resolved; the failure is logged.</summary>
    private async Task<ResolvedInstrument?> TryResolveMarketPulseSeedAsync(ResolvedInstrument seed, CancellationToken cancellationToken)
    {
        try
        {
            var resolved = await _broker.ResolveAsync(seed, cancellationToken);
            return resolved.ConId > 0 ? resolved : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = _timeProvider.GetUtcNow(),
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Request,
                Source = "market-pulse",
                InstrumentKey = seed.StableKey,
                Message = $"{seed.DisplaySymbol}: contract unavailable: {exception.Message}"
            }, cancellationToken);
            return null;
        }
    }

    /// <summary>
    /// Header blocks that carry their own instrument stream as system instruments. Instruments no
    /// longer in the header are unsubscribed and leave the runtime unless the watchlist holds them.
    /// </summary>
    public async Task RefreshHeaderSubscriptionsAsync(CancellationToken cancellationToken = default)
    {
        if (Session.State != BrokerConnectionState.Connected)
            return;
        var layout = await _workspace.LoadLayoutAsync(cancellationToken);
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        var watched = watchlist.Select(instrument => instrument.StableKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wanted = layout.Header.Normalize().Blocks
            .Select(block => block.Instrument)
            .OfType<ResolvedInstrument>()
            .Where(instrument => instrument.ConId > 0)
            .DistinctBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string[] stale;
        lock (_headerSubscriptionKeys)
            stale = _headerSubscriptionKeys
                .Where(key => !wanted.Any(instrument => instrument.StableKey.Equals(key, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        foreach (var key in stale)
        {
            if (!watched.Contains(key))
            {
                await UnsubscribeAsync(key, cancellationToken);
                _runtime.RemoveMissing(_runtime.Snapshot()
                    .Select(state => state.Instrument.StableKey)
                    .Where(other => !other.Equals(key, StringComparison.OrdinalIgnoreCase)));
            }
            lock (_headerSubscriptionKeys)
                _headerSubscriptionKeys.Remove(key);
        }
        foreach (var instrument in wanted)
        {
            bool known;
            lock (_headerSubscriptionKeys)
                known = _headerSubscriptionKeys.Contains(instrument.StableKey);
            if (known || _runtime.GetState(instrument.StableKey) is { IsSubscribed: true })
                continue;
            var preferences = await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken)
                ?? QuotePreferences.CreateDefault(instrument.StableKey);
            _runtime.EnsureInstrument(instrument, preferences, subscribed: false, isSystemInstrument: !watched.Contains(instrument.StableKey));
            await SubscribeAsync(instrument, cancellationToken);
            lock (_headerSubscriptionKeys)
                _headerSubscriptionKeys.Add(instrument.StableKey);
        }
    }

    /// <summary>Stopwatch of one startup card: step is the timestamp of the last stage boundary.</summary>
    private struct StartupStageStopwatch(long step)
    {
        public long step = step;
    }
}
