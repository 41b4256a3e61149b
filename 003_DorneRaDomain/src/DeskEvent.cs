namespace DorneRa.Domain;

/// <summary>
/// One retained operator event of the session desk: what happened, when, in which domain and how
/// severe it was.
/// </summary>
public sealed record DeskEvent
{
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public DeskEventCategory Category { get; init; }
    public DeskEventLevel Level { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
