namespace DorneRa.Domain;

/// <summary>
/// Production-facing lifecycle summary for a persisted recording. Derived from the paired
/// lifecycle markers and never stored as separate mutable state.
/// </summary>
public enum RecordingCaptureClosure
{
    /// <summary>The run has no completed lifecycle marker yet or its markers are missing.</summary>
    Unknown,
    /// <summary>A marker for the run start has no matching completion marker.</summary>
    Open,
    /// <summary>Retirement, ordinary exit, shutdown or error paired start and completion.</summary>
    Closed
}
