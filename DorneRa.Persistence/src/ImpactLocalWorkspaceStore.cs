/*
 * Declares value-only enumerations for bundle file kinds, archive record kinds, history kinds, and
 * refresh and recovery states; each is numbered from zero in declaration order, so inserting or
 * reordering members changes the integer a name maps to.
 */
namespace DorneRa.Persistence;

public enum WorkstationBundleFileKind
{
    Session,
    Recording,
    RecordingManifest,
    Observation,
    Database,
    Layout,
    StoredFile,
    Audio,
    EmptyRecording,
    StrategyProfiles,
    CampaignFile
}

public enum MarketDataArchiveRecordKind
{
    Quote,
    RealtimeBar,
    HistoricalBar,
    DailyBar,
    TradePrint,
    MarketDepth,
    Instrument,
    HistoricalRealtimeBar
}

public enum SessionArchiveHistoryKind { Events, Executions }
public enum CloudSettingsRefreshResult { Current, Retrieved, NoRemoteSettings, Conflict, Unavailable }
public enum BackupRecoveryAction { RestoreCopy, FinishDeletion, FinalizeReceipt }
public enum BackupRecoveryState { Intact, Partial, NoStagedFiles, RestoredCopyVerified }
