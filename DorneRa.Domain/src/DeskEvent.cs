namespace DorneRa.Domain;

/// <summary>
/// One retained operator event of the session desk: when it happened, the domain that produced
/// it, its severity and its text.
/// </summary>
public sealed record DeskEvent
{
    public DateTimeOffset OccurredAtUtc { get; init; }
    public DeskEventCategory Category { get; init; }
    public DeskEventLevel Level { get; init; }
    public string Message { get; init; } = "";
}
