/*
 * Contract for the quote workspace: session connect and disconnect, instrument search, resolve and
 * subscribe, layout and watchlist persistence, per-instrument preferences, and snapshots plus
 * async streams of session, runtime, diagnostics and operation updates. Many optional capabilities
 * carry default bodies that throw NotSupportedException, return a fixed value or do nothing, so an
 * implementation overrides only what it supports. Several defaults are built from required
 * members: startup connect calls ConnectAsync, session bars come from the archive loader, and
 * revision-guarded saves check RolloverState before the plain save. Progressive initialization
 * awaits InitializeAsync before it reads the runtime snapshot.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IQuoteWorkspaceService
{
    BrokerSessionSnapshot Session { get; }

    FuturesRolloverResult LastFuturesRollover { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutDocument> LoadLayoutAsync(CancellationToken cancellationToken = default);

    Task SaveLayoutAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ResolvedInstrument>> LoadWatchlistAsync(CancellationToken cancellationToken = default);

    Task SaveWatchlistAsync(IReadOnlyList<ResolvedInstrument> instruments, CancellationToken cancellationToken = default);

    Task ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default);

    Task<ResolvedInstrument> ResolveAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default);

    Task<BrokerSubscriptionResult> SubscribeAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default);

    Task<HistoricalRealtimeBarBackfillResult> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        HistoricalRealtimeBarBackfillRequest request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RealtimeBarSnapshot>> LoadArchivedRealtimeBarsAsync(
        ResolvedInstrument instrument,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int maxBars,
        CancellationToken cancellationToken = default);

    Task UnsubscribeAsync(string instrumentKey, CancellationToken cancellationToken = default);

    ValueTask<QuotePreferences> LoadPreferencesAsync(string instrumentKey, CancellationToken cancellationToken = default);

    ValueTask SavePreferencesAsync(QuotePreferences preferences, CancellationToken cancellationToken = default);

    IReadOnlyList<InstrumentRuntimeState> GetRuntimeSnapshot();

    IReadOnlyList<IBrokerDiagnosticsEvent> GetDiagnosticsSnapshot();

    IReadOnlyList<BrokerOperationSnapshot> GetOperationsSnapshot();

    void ApplyOperationSettings(BrokerOperationSettings settings);

    IAsyncEnumerable<BrokerSessionSnapshot> ReadSessionUpdatesAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<InstrumentRuntimeState> ReadRuntimeUpdatesAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<BrokerOperationSnapshot> ReadOperationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returning a faulted task rather than throwing means the NotSupportedException surfaces when
    /// the result is awaited, not at the call.
    /// </summary>
    Task<string> RecoverTransactionsAsync(
        string key,
        IProgress<string>? progress = null,
        CancellationToken token = default) =>
        Task.FromException<string>(new NotSupportedException("Transaction recovery is unavailable."));

    /// <summary>
    /// Unlike the other unsupported defaults, this one completes successfully with a fixed text, so
    /// callers cannot tell it from a real result by an exception.
    /// </summary>
    Task<string> LoadOtherOperationsAsync(string key, DateOnly date, CancellationToken token = default) =>
        Task.FromResult("Archive indisponible.");

    /// <summary>Returns how many revisions were imported; those already archived are skipped.</summary>
    Task<int> ImportTradeEvidenceAsync(IReadOnlyList<TradeEvidenceImport> evidence, CancellationToken token = default) =>
        Task.FromException<int>(new NotSupportedException("Import de preuves indisponible."));

    /// <summary>
    /// Without an override, the revision-checked saves below compare against
    /// WorkspaceRolloverState.Initial.
    /// </summary>
    WorkspaceRolloverState RolloverState => WorkspaceRolloverState.Initial;

    /// <summary>
    /// The save starts only if RequireRevision returns without throwing; if it throws, the
    /// exception propagates synchronously and no task is created.
    /// </summary>
    Task SaveLayoutAtRolloverRevisionAsync(
        WorkspaceLayoutDocument document,
        long revision,
        CancellationToken cancellationToken = default)
    {
        RolloverState.RequireRevision(revision);
        return SaveLayoutAsync(document, cancellationToken);
    }

    /// <summary>
    /// Same guard as the layout save, applied to the watchlist.
    /// </summary>
    Task SaveWatchlistAtRolloverRevisionAsync(
        IReadOnlyList<ResolvedInstrument> instruments,
        long revision,
        CancellationToken cancellationToken = default)
    {
        RolloverState.RequireRevision(revision);
        return SaveWatchlistAsync(instruments, cancellationToken);
    }

    /// <summary>
    /// The throw expression raises the exception synchronously at the call, so a caller that only
    /// awaits the returned task without a surrounding try still sees it thrown immediately.
    /// </summary>
    Task<DashboardLayoutDocument> SaveDashboardAsync(
        DashboardLayoutDocument dashboard,
        long revision,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("This workspace does not support dashboard editing.");

    Task SetIntradayBenchmarkAsync(
        string instrumentKey,
        string benchmarkKey,
        long revision,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Intraday benchmark editing is unavailable.");

    Task ApplyPresetAsync(WorkspacePreset preset, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Workspace presets are unavailable.");

    /// <summary>
    /// Null means no startup card loading information is available.
    /// </summary>
    StartupCardLoading? LastStartupCardLoading => null;

    /// <summary>
    /// Both deferral methods return one shared instance whose Dispose does nothing, so a using
    /// scope around them defers nothing.
    /// </summary>
    IDisposable HoldStartupReads() => NoDeferral.Instance;

    IDisposable DeferSessionRecovery() => NoDeferral.Instance;

    /// <summary>
    /// The default reports no cards and leaves reportCard uncalled.
    /// </summary>
    Task CompleteStartupLoadingAsync(
        Func<InstrumentRuntimeState, int, int, Task> reportCard,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Example: with three non-system instruments in the snapshot, showCards receives all three at
    /// once, then reportCard runs as (card, 1, 3), (card, 2, 3), (card, 3, 3). An empty snapshot
    /// passes an empty array and makes no reports.
    /// </summary>
    async Task InitializeProgressivelyAsync(
        Func<IReadOnlyList<InstrumentRuntimeState>, Task> showCards,
        Func<InstrumentRuntimeState, int, int, Task> reportCard,
        CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        var cards = GetRuntimeSnapshot()
            .Where(state => !state.IsSystemInstrument)
            .ToArray();
        await showCards(cards);
        for (var i = 0; i < cards.Length; i++)
        {
            // Cancellation is checked before each report, so a cancel after showCards stops the
            // remaining reports with OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            await reportCard(cards[i], i + 1, cards.Length);
        }
    }

    Task RefreshHeaderSubscriptionsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// By default startup opening is an ordinary ConnectAsync with the same options.
    /// </summary>
    Task OpenStartupSessionAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default) =>
        ConnectAsync(options, cancellationToken);

    /// <summary>
    /// The callback is invoked once, directly, with no subscription work before it.
    /// </summary>
    Task SubscribeForStartupAsync(Func<Task> contractsReady, CancellationToken cancellationToken = default) =>
        contractsReady();

    /// <summary>
    /// Both write-permission setters fail through a faulted task, so the exception appears on
    /// await.
    /// </summary>
    Task SetRealAccountApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Session API write permissions are unavailable."));

    Task SetApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Session trading permissions are unavailable."));

    /// <summary>
    /// Throws at the call, like the dashboard and preset defaults.
    /// </summary>
    Task<IReadOnlyList<ResolvedInstrument>> FindFutureChainAsync(
        ResolvedInstrument seed,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Future contract lookup is unavailable in this workspace.");

    /// <summary>
    /// Falls back to the archive loader with the same range and bar limit.
    /// </summary>
    Task<IReadOnlyList<RealtimeBarSnapshot>> LoadSessionBarsAsync(
        ResolvedInstrument instrument,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int maxBars,
        CancellationToken cancellationToken = default) =>
        LoadArchivedRealtimeBarsAsync(instrument, fromUtc, toUtc, maxBars, cancellationToken);

    /// <summary>
    /// False tells the caller that no recovery was scheduled.
    /// </summary>
    bool ScheduleSessionBarRecovery(ResolvedInstrument instrument) => false;

    Task SetTradeDepthVisibleAsync(string instrumentKey, bool visible, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Temporary trade depth is unavailable."));

    Task RetryMarketDepthAsync(string instrumentKey, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Market depth retry is unavailable."));

    /// <summary>
    /// Case-insensitive match on StableKey over a fresh runtime snapshot; an empty snapshot yields
    /// false.
    /// </summary>
    bool ContainsRuntimeInstrument(string instrumentKey) =>
        GetRuntimeSnapshot().Any(state =>
            state.Instrument.StableKey.Equals(instrumentKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Settings are ignored by default.
    /// </summary>
    void ConfigureDiagnosticRecording(DebugWindowSettings settings)
    {
    }

    /// <summary>
    /// No capture queues are reported by default.
    /// </summary>
    IReadOnlyList<MarketCaptureQueueSnapshot> GetCaptureHealth() => Array.Empty<MarketCaptureQueueSnapshot>();

    /// <summary>
    /// Stateless singleton shared by both deferral defaults.
    /// </summary>
    private sealed class NoDeferral : IDisposable
    {
        public static readonly NoDeferral Instance = new();

        public void Dispose()
        {
        }
    }
}
