using DorneRa.Application.Coordinators;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.IB.Session;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The composition behind the licence gate: creates the real classes of every part under the data
/// root and joins them. Each area adds its services and its commands in a partial file of its own.
/// </summary>
public sealed partial class Workstation : IAsyncDisposable
{
    public Workstation(string dataRoot, HostSettings settings, TextWriter output, TimeProvider? time = null, HttpClient? http = null)
    {
        DataRoot = Path.GetFullPath(dataRoot);
        Directory.CreateDirectory(DataRoot);
        Settings = settings;
        Output = output;
        Time = time ?? TimeProvider.System;
        Http = http ?? new HttpClient();
        // An empty primary: the SQLite trace and the day files are both mirrors that `trace` switches.
        Diagnostics = new DiagnosticsCoordinator(new CompositeDiagnosticsStore(new CompositeDiagnosticsStore(),
            new DailySqliteRuntimeTraceStore(Path.Combine(DataRoot, "logs", "trace")),
            new TextFileDiagnosticsStore(Path.Combine(DataRoot, "logs"))));
        Runtime = new InstrumentRuntimeCoordinator(Time, requirePreviousSessionRange: true);
        InstrumentState = new JsonInstrumentStateStore(Path.Combine(DataRoot, "instrument-state.json"));
        Layouts = new JsonWorkspaceLayoutStore(Path.Combine(DataRoot, "workspace-layout.json"));
        WorkspaceCoordinator = new WorkspaceCoordinator(Layouts, InstrumentState);
        Archive = new DailySqliteMarketDataArchiveStore(Path.Combine(DataRoot, "archives"), trackCaptureLifecycle: true);
        BrokerClient = new OfficialBrokerSessionClient();
        Broker = new BrokerSessionCoordinator(BrokerClient, Diagnostics, Runtime, InstrumentState, Archive, Archive);
        Workspace = new QuoteWorkspaceService(WorkspaceCoordinator, Broker, Runtime, Diagnostics, Archive,
            timeProvider: Time, tradeEvidenceVerifier: TradeEvidenceVerifier = new CboeTradeEvidenceVerifier(Http, settings.CboeBaseUri));
        Workspace.SessionRecovery = new SessionRecoveryService(BrokerClient, Archive, Workspace.RestoreSessionEventsAsync,
            null, Time, Workspace.ApplySessionEmptyCoverage, Workspace.EnsureSessionBarsAsync, Workspace.TryReadLoadedSessionBars);
        CreateOrderServices();
        CreateAnalysisServices();
        CreateRecordingServices();
        CreateCloudServices();
    }

    public string DataRoot { get; }
    public HostSettings Settings { get; }
    public TextWriter Output { get; }
    public TimeProvider Time { get; }
    public HttpClient Http { get; }
    public DiagnosticsCoordinator Diagnostics { get; }
    public InstrumentRuntimeCoordinator Runtime { get; }
    public JsonInstrumentStateStore InstrumentState { get; }
    public JsonWorkspaceLayoutStore Layouts { get; }
    public WorkspaceCoordinator WorkspaceCoordinator { get; }
    public DailySqliteMarketDataArchiveStore Archive { get; }
    public OfficialBrokerSessionClient BrokerClient { get; }
    public BrokerSessionCoordinator Broker { get; }
    public QuoteWorkspaceService Workspace { get; }
    public CboeTradeEvidenceVerifier TradeEvidenceVerifier { get; }

    /// <summary>
    /// The session plan's actions that another area carries out: the order area sets the scheduled
    /// close, the recording area the workstation backup.
    /// </summary>
    public Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task<SessionActionResult>>? ScheduledCloseAction { get; set; }
    public Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task<SessionActionResult>>? WorkstationBackupAction { get; set; }

    /// <summary>The connection the broker commands use unless a command names another; its client id is this installation's own.</summary>
    public BrokerSessionOptions SessionOptions => new() { Host = Settings.TwsHost, Port = Settings.TwsPort, ClientId = Settings.ClientId, LocalClientId = Settings.ClientId };

    /// <summary>Adds every area's commands to the shell.</summary>
    public void RegisterCommands(CommandShell shell)
    {
        RegisterBrokerCommands(shell);
        RegisterOrderCommands(shell);
        RegisterAnalysisCommands(shell);
        RegisterRecordingCommands(shell);
        RegisterCloudCommands(shell);
    }

    partial void CreateOrderServices();
    partial void CreateAnalysisServices();
    partial void CreateRecordingServices();
    partial void CreateCloudServices();
    partial void RegisterBrokerCommands(CommandShell shell);
    partial void RegisterOrderCommands(CommandShell shell);
    partial void RegisterAnalysisCommands(CommandShell shell);
    partial void RegisterRecordingCommands(CommandShell shell);
    partial void RegisterCloudCommands(CommandShell shell);

    /// <summary>What the areas created and this class must release, last created first.</summary>
    private readonly List<IAsyncDisposable> _owned = [];

    public async ValueTask DisposeAsync()
    {
        for (var index = _owned.Count - 1; index >= 0; index--) await _owned[index].DisposeAsync();
        await Workspace.DisposeAsync();
        Http.Dispose();
    }
}
