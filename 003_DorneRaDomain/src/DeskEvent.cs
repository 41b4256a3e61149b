namespace DorneRa.Domain;

/// <summary>One retained operator event: when it happened, how severe it was, which domain
/// produced it, its source and its message.</summary>
public sealed record DeskEvent(
    DateTimeOffset TimestampUtc,
    DeskEventLevel Level,
    DeskEventCategory Category,
    string Source,
    string Message);
