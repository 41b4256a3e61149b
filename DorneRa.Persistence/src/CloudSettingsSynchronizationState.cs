namespace DorneRa.Persistence;

/// <summary>The outcome of a settings synchronization: whether conflicts remain, the
/// paths they concern, and a message describing the state.</summary>
public sealed record CloudSettingsSynchronizationState(
    bool HasConflicts,
    IReadOnlyList<string> ConflictPaths,
    string Message)
{
    /// <summary>Whether the synchronization still has work waiting for a later pass.</summary>
    public bool IsPending { get; init; }
}
