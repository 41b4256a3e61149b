namespace DorneRa.Application.Updates;

/// <summary>
/// State of the self-update flow as shown to the user. CurrentVersion is null when the running
/// copy is not an installed package; Candidate is null until a verified release is found.
/// </summary>
public sealed record DesktopUpdateSnapshot
{
    public DesktopUpdateStatus Status { get; init; }
    public string? CurrentVersion { get; init; }
    public DesktopUpdateCandidate? Candidate { get; init; }
    public int ProgressPercent { get; init; }
    public string UserMessage { get; init; } = string.Empty;
}

/// <summary>
/// A restart to apply the update needs the user's confirmation or a mandatory startup update, and
/// in either case a broker state that is safe to leave.
/// </summary>
public sealed record DesktopUpdateApplyRequest
{
    public bool UserConfirmedRestart { get; init; }
    public bool RequiredAtStartup { get; init; }
    public bool IsBrokerSafeToRestart { get; init; }
    public IReadOnlyList<string> RestartArguments { get; init; } = [];
}

/// <summary>
/// Receipt of an update started at launch, kept across the restart so the next start knows which
/// version it tried to install and when.
/// </summary>
public sealed record StartupUpdateAttempt
{
    public string Version { get; init; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; init; }
}
