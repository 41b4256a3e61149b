namespace DorneRa.Domain;

/// <summary>
/// Names bus-safe, operator-configured actions for one recurring firm-time orchestrator.
/// Composition resolves these to domain intents and gated services; callers supply no broker
/// operation and no strategy presets (Future Trend is resolved by name from the taskboard installation).
/// </summary>
public enum SessionTaskAction
{
    /// <summary>
    /// New actions are appended so that stored ordinals keep their meaning.
    /// </summary>
    Notification,
    Subscribe,
    Unsubscribe,
    RefreshDaily,
    ApplyPreset,
    CloseBracket,
    BackupWorkstation,
    ApplyWindowPositions,
    /// <summary>Saves a snapshot of the workspace.</summary>
    WorkspaceSnapshot,
    /// <summary>Writes a diagnostic bundle.</summary>
    DiagnosticBundle,
    /// <summary>Restores the saved workspace layout.</summary>
    LayoutRestore
}
