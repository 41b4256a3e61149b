using DorneRa.Application.Abstractions;
using DorneRa.Persistence;
using DorneRa.Persistence.MarketStore;

namespace DorneRa.Host;

/// <summary>
/// The recording area: workstation backups and their recovery, the local storage inventory, the
/// market day files and business journals as recordings, saved backtests and the legacy library.
/// </summary>
public sealed partial class Workstation
{
    public ScheduledWorkstationBackupService ScheduledBackup { get; private set; } = null!;
    public BackupRecoveryService BackupRecovery { get; private set; } = null!;
    public LocalMarketStorage LocalStorage { get; private set; } = null!;
    /// <summary>The cleanup queued at an earlier run and carried out at this start, if any.</summary>
    public LocalStorageCleanupResult? StartupCleanup { get; private set; }
    /// <summary>The market day files the archive records: <c>archives/market/yyyy-MM-dd.sqlite</c>.</summary>
    public string MarketRecordingDirectory => Path.Combine(DataRoot, "archives", MarketJournalLocation.DirectoryName);
    public SqliteReplayJournal RecordingJournal { get; private set; } = null!;
    public ReplayInspectionCache InspectionCache { get; private set; } = null!;
    public BacktestRunLibrary Backtests { get; private set; } = null!;
    public LegacyExchangeLibrary LegacyLibrary { get; private set; } = null!;

    partial void CreateRecordingServices()
    {
        LocalStorage = new LocalMarketStorage(DataRoot);
        // A cleanup queued with `storage-clean` runs now, before any writer has opened the files.
        StartupCleanup = Task.Run(() => LocalStorage.ApplyPendingBeforeWritersAsync()).GetAwaiter().GetResult();
        if (StartupCleanup is { } cleanup)
            Output.WriteLine($"Storage cleanup: {cleanup.DeletedFiles} files deleted, {LocalStorageSize.Format(cleanup.FreedBytes)} freed. " + string.Join(" · ", cleanup.Messages));
        ScheduledBackup = new ScheduledWorkstationBackupService(DataRoot, Program.Version, AppContext.BaseDirectory);
        BackupRecovery = new BackupRecoveryService(Path.Combine(DataRoot, "backup-recovery"));
        RecordingJournal = new SqliteReplayJournal(MarketRecordingDirectory);
        InspectionCache = new ReplayInspectionCache(Path.Combine(DataRoot, "cache", "replay-inspection"), []);
        Backtests = new BacktestRunLibrary(Path.Combine(DataRoot, WorkstationBundleStore.BacktestFolder));
        LegacyLibrary = new LegacyExchangeLibrary(Path.Combine(DataRoot, LegacyExchangeLibrary.FolderName));
        WorkstationBackupAction = async (task, occurrence, token) =>
            await ScheduledBackup.ExecuteAsync(task, occurrence, await RecordingCommands.CurrentWorkspaceAsync(WorkspaceCoordinator, token), token);
    }

    partial void RegisterRecordingCommands(CommandShell shell)
    {
        new BackupCommands(this).Register(shell);
        new RecordingCommands(this).Register(shell);
        new LibraryCommands(this).Register(shell);
    }
}
