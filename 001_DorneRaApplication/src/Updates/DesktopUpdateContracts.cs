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
/// The one release and package that the signed manifest authorizes, with the digest and size the
/// downloaded file must match.
/// </summary>
public sealed record DesktopUpdateCandidate
{
    public required string Version { get; init; }
    public required string RuntimeIdentifier { get; init; }
    public required string Channel { get; init; }
    public required Uri FeedBaseUri { get; init; }
    public required string UpdateChannel { get; init; }
    public required string PackageFileName { get; init; }
    public required string PackageSha256 { get; init; }
    public required long PackageSize { get; init; }
    public string? ReleaseNotesMarkdown { get; init; }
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
