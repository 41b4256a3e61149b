using DorneRa.Application.Commercial;
using DorneRa.Application.Updates;
using DorneRa.Commercial;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The update service and the account cloud. The cloud clients are created once an installation
/// credential is in the credential store (the platform store unless a try or a test places another
/// before the cloud starts), at start or at the first cloud command. They all talk to the vendor
/// API address of the settings.
/// </summary>
public sealed partial class Workstation
{
    public IDesktopUpdateService Updates { get; private set; } = null!;

    /// <summary>Where the installation credential is read: the platform store unless set before the cloud starts.</summary>
    public IInstallationCredentialStore? Credentials { get; set; }

    /// <summary>The cloud clients' HTTP client: <see cref="Http"/> unless set before the cloud starts.</summary>
    public HttpClient? CloudHttp { get; set; }

    private CloudServices? _cloud;
    private string _marketSyncStatus = "Market sync has not run yet.";
    private long _restoredEvents;

    /// <summary>The cloud clients and synchronizers of one credential, with the local stores they keep in step.</summary>
    private sealed record CloudServices(
        MarketCloudClient Market,
        MarketCloudSync MarketSync,
        MarketReplayClient Replay,
        CloudStorageClient Storage,
        SqliteStrategyProfileStore ProfileStore,
        CloudStrategyProfileSync Profiles,
        SqliteSessionPlanStore PlanStore,
        CloudWorkspacePresetSync Presets,
        CloudConnectionCatalog Catalog,
        CloudConnectionSelection Selection,
        CloudSessionDesk Desk,
        TradeJournalSync Trades);

    partial void CreateCloudServices() => Updates = Program.CreateUpdates(Settings, Http);

    /// <summary>Starts the cloud when a credential is stored; returns what it found.</summary>
    public async Task<string> StartCloudAsync(CancellationToken token = default)
    {
        try
        {
            await CloudAsync(token);
            return $"Cloud: on at {Settings.VendorApiBaseUri}; market data and trades are sent in the background.";
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return "Cloud: off. " + failure.Message;
        }
    }

    private async Task<CloudServices> CloudAsync(CancellationToken token = default)
    {
        if (_cloud is not null) return _cloud;
        var credentials = Credentials ??= PlatformInstallationCredentialStore.CreateDefault(DataRoot);
        if (await credentials.LoadAsync(token) is not { } credential || credential.InstallationId == Guid.Empty)
            throw new InvalidOperationException("The cloud needs an activated installation: no credential is in the credential store.");

        var http = CloudHttp ??= Http;
        var origin = Settings.VendorApiBaseUri;
        var options = new CommercialApiOptions { BaseUri = origin };
        var folder = Path.Combine(DataRoot, "cloud");
        async Task<Guid?> InstallationAsync(CancellationToken cancel) => (await credentials.LoadAsync(cancel))?.InstallationId;

        var market = new MarketCloudClient(http, origin, credentials);
        var marketSync = new MarketCloudSync(market, credentials, new MarketCloudJournal(Path.Combine(DataRoot, "archives", "market")), folder,
            async (events, cancel) =>
            {
                Interlocked.Add(ref _restoredEvents, events.Count);
                await Workspace.RestoreSessionEventsAsync(events, cancel);
            },
            () => Workspace.MarketSyncIntervalSeconds, () => Workspace.KeepLocalMarketArchives, () => Workspace.LocalMarketRetentionDays)
        {
            ReadLoadedSessionBars = Workspace.TryReadLoadedSessionBars,
        };
        marketSync.StatusChanged += status => _marketSyncStatus = status;
        var profileStore = StrategyProfiles;
        var planStore = SessionDesk;
        ICloudSettingsClient Document(CloudSettingsResource resource) => new CommercialSettingsApiClient(http, options, credentials, false, resource);
        var trades = new TradeJournalSync(http, origin, credentials, TradingJournal,
            Path.Combine(folder, "trade-sync.json"));
        var cloud = new CloudServices(
            market,
            marketSync,
            new MarketReplayClient(market),
            new CloudStorageClient(market),
            profileStore,
            new CloudStrategyProfileSync(new StrategyProfilesApiClient(http, options, credentials), profileStore, Path.Combine(folder, "strategy-profiles.json")),
            planStore,
            new CloudWorkspacePresetSync(new WorkspacePresetsApiClient(http, options, credentials), planStore,
                Path.Combine(folder, "workspace-presets.json"), cancel => Layouts.LoadAsync(cancel).AsTask()),
            new CloudConnectionCatalog(Document(CloudSettingsResource.ConnectionCatalog), Path.Combine(folder, "connection-catalog.json")),
            new CloudConnectionSelection(Document(CloudSettingsResource.ConnectionSelection), Path.Combine(folder, "connection-selection.json"), InstallationAsync, Time),
            new CloudSessionDesk(Document(CloudSettingsResource.SessionDesk), planStore, Path.Combine(folder, "session-desk.json"), InstallationAsync,
                Environment.MachineName, Time),
            trades);

        await marketSync.StartAsync(token);
        _owned.Add(marketSync);
        await trades.StartAsync(token);
        _owned.Add(trades);
        // Session bars are read through the market cloud's shared local history from now on.
        Workspace.SessionBarCache = marketSync;
        SessionDeskCloud = cloud.Desk;
        return _cloud = cloud;
    }

    /// <summary>
    /// The instrument a cloud command names, by symbol or contract id: one the runtime or the
    /// watchlist holds, else the contract's own key (IB:conId), as the recordings key it.
    /// </summary>
    private async Task<ResolvedInstrument> CloudInstrumentAsync(string text)
    {
        var known = Runtime.Snapshot().Select(state => state.Instrument).Concat(await InstrumentState.LoadWatchlistAsync())
            .FirstOrDefault(instrument => instrument.ConId > 0 && (instrument.ConId.ToString() == text
                || instrument.Symbol.Equals(text, StringComparison.OrdinalIgnoreCase)
                || instrument.DisplaySymbol.Equals(text, StringComparison.OrdinalIgnoreCase)));
        if (known is not null) return known;
        return int.TryParse(text, out var conId) && conId > 0
            ? new ResolvedInstrument { ConId = conId, PersistenceKey = $"IB:{conId}", Symbol = text, DisplaySymbol = text }
            : throw new InvalidOperationException($"Unknown instrument {text}: give its contract id or watch it first.");
    }
}
