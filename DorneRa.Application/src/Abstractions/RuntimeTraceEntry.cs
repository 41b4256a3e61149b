/*
 * Record describing one runtime trace event, with defaults for omitted fields.
 */
namespace DorneRa.Application.Abstractions;

public sealed record RuntimeTraceEntry
{
    /// <summary>
    /// When not set in an initializer, the timestamp is the UTC time the record was created, and
    /// Severity falls back to "Info".
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public string Component { get; init; } = string.Empty;

    public string EventName { get; init; } = string.Empty;

    public string Severity { get; init; } = "Info";

    public string Message { get; init; } = string.Empty;

    public string? Payload { get; init; }
}
