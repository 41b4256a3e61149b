namespace DorneRa.Domain;

/// <summary>
/// One rule of the session plan: what to do (the action and its target), and when (an absolute
/// local time, or an offset from an instrument's session open or close, on the weekdays of the
/// mask, bit 0 being Sunday).
/// </summary>
public sealed record SessionTaskDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public SessionTaskAction Action { get; init; }
    public SessionTaskTrigger Trigger { get; init; }
    public string Message { get; init; } = "";
    public string InstrumentKey { get; init; } = "";
    public string TimeZoneId { get; init; } = "Europe/Paris";
    /// <summary>"HH:mm" or "HH:mm:ss" in TimeZoneId, for an absolute trigger.</summary>
    public string LocalTime { get; init; } = "09:00";
    public int Weekdays { get; init; } = 0b0111110;
    public int OffsetMinutes { get; init; }
    public int MaximumLatenessMinutes { get; init; } = 15;
    public bool RequiresReview { get; init; }
    public bool RequireTradingDay { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? PresetId { get; init; }
    public string? WindowPositionsFingerprint { get; init; }
    public WorkstationBackupTarget? BackupTarget { get; init; }
    public ScheduledCloseTarget? CloseTarget { get; init; }
}

/// <summary>
/// One planned run of a task on one session date; its id is the task id plus the date, so each
/// date runs once.
/// </summary>
public sealed record SessionOccurrence(
    string Id,
    string TaskId,
    string Name,
    DateOnly SessionDate,
    DateTimeOffset PlannedUtc,
    SessionRunState State,
    string Message,
    DateTimeOffset UpdatedUtc)
{
    public SessionTaskDefinition? BackupTask { get; init; }
    public SessionTaskDefinition? WindowPositionsTask { get; init; }
    public WorkstationBackupReceipt? BackupResult { get; init; }
}

/// <summary>
/// The stored session plan: its schema version (1, the oldest the scheduler accepts, unless set)
/// and its tasks.
/// </summary>
public sealed record SessionPlanDocument
{
    public int Version { get; init; } = 1;
    public IReadOnlyList<SessionTaskDefinition> Tasks { get; init; } = [];
}
