/*
 * Immutable point-in-time figures for one capture queue stage, optionally carrying an
 * archive-write snapshot whose buffering fields are set by initializer rather than by constructor.
 */
namespace DorneRa.Domain;

public sealed record MarketCaptureQueueSnapshot
{
    /// <summary>
    /// Required, so every object initializer must set it; the other members fall back to zero or
    /// null.
    /// </summary>
    public required string Stage { get; init; }
    public int? Capacity { get; init; }
    public long Enqueued { get; init; }
    public long Dequeued { get; init; }
    public int Queued { get; init; }
    public int HighWatermark { get; init; }
    public int WaitingWriters { get; init; }
    public TimeSpan? OldestQueuedAge { get; init; }
    public TimeSpan? OldestWriterWait { get; init; }
    public TimeSpan? LastQueueWait { get; init; }
    public TimeSpan MaxQueueWait { get; init; }
    public long EnqueuedRecords { get; init; }
    public int QueuedRecords { get; init; }
    public bool WriterCompleted { get; init; }
    public string? ErrorType { get; init; }
    public MarketArchiveWriteSnapshot? ArchiveWrites { get; init; }
}

public sealed record MarketArchiveWriteSnapshot(
    long ConfirmedRecords,
    int InFlightRecords,
    long UnconfirmedFailedRecords,
    TimeSpan? OldestInFlightAge,
    TimeSpan? LastFlushDuration)
{
    /// <summary>
    /// Set only through an object initializer after the positional arguments; left unset, it stays
    /// zero.
    /// </summary>
    public int BufferedRecords { get; init; }
    public TimeSpan? OldestBufferedAge { get; init; }
    public TimeSpan? BufferWindow { get; init; }
}
