/*
 * Immutable record of one broker operation, giving its state, target instrument and text, with
 * timestamps for when it was enqueued, started, completed and last changed.
 */
namespace DorneRa.Domain;

public sealed record BrokerOperationSnapshot
{
    public string OperationId { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public BrokerOperationState State { get; init; }
    public string InstrumentKey { get; init; } = string.Empty;
    public string InstrumentLabel { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset EnqueuedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Start and completion stay null until set, while the enqueue and last-update times default to
    /// the UTC time the record is created.
    /// </summary>
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public DateTimeOffset LastUpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
}
