/*
 * Wraps a System.Threading.Channels channel of timestamped entries so that every write and read
 * also updates counters under one lock: totals in and out, record counts chosen by the isRecord
 * predicate, the high watermark, and the queue wait from admission to read. Writers that find a
 * bounded channel full are kept in a first-in list of start timestamps until they write, fail or
 * are cancelled. Snapshot copies every counter under that same lock. Readers poll TryRead or use
 * ReadAllAsync, which waits and then drains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DorneRa.Domain;

namespace DorneRa.Streaming;

/// <summary>
/// Queue with measured age and counters.
/// Capacity null means unbounded and intentionally has no writer backpressure.
/// </summary>
public sealed class MeasuredCaptureQueue<T>
{
    private readonly Channel<Entry> _channel;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly string _stage;
    private readonly int? _capacity;
    private readonly Func<T, bool> _isRecord;
    /// <summary>
    /// Start timestamps of writers blocked on a full bounded channel, oldest first; Snapshot
    /// reports the age of the head.
    /// </summary>
    private readonly LinkedList<long> _waitingWriters = [];
    private long _enqueued;
    private long _dequeued;
    private long _enqueuedRecords;
    /// <summary>
    /// Record entries still in the channel: raised on each record write, lowered on each record
    /// read.
    /// </summary>
    private int _queuedRecords;
    private int _highWatermark;
    private TimeSpan? _lastQueueWait;
    private TimeSpan _maxQueueWait;
    private bool _completed;
    private string? _errorType;

    public MeasuredCaptureQueue(
        string stage,
        int? capacity = null,
        TimeProvider? clock = null,
        Func<T, bool>? isRecord = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        // A null capacity does not match the pattern and passes; zero or negative is rejected.
        if (capacity is <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _stage = stage;
        _capacity = capacity;
        _clock = clock ?? TimeProvider.System;
        _isRecord = isRecord ?? (_ => true);
        // With FullMode Wait, a full channel makes TryWrite return false instead of dropping an
        // item, which sends WriteAsync to its waiting path; the unbounded channel refuses writes
        // only once completed.
        _channel = capacity is { } bounded
            ? Channel.CreateBounded<Entry>(
                new BoundedChannelOptions(bounded)
                {
                    FullMode = BoundedChannelFullMode.Wait
                })
            : Channel.CreateUnbounded<Entry>();
    }

    public int Count
    {
        get { lock (_gate) return _channel.Reader.Count; }
    }

    public bool TryWrite(T item)
    {
        lock (_gate) return TryWriteLocked(item);
    }

    private bool TryWriteLocked(T item)
    {
        // The admission timestamp is taken before the write attempt, and the predicate runs again
        // on every retry.
        Entry entry = new(item, _clock.GetTimestamp(), _isRecord(item));
        if (!_channel.Writer.TryWrite(entry)) return false;
        _enqueued++;
        if (entry.IsRecord)
        {
            _enqueuedRecords++;
            _queuedRecords++;
        }
        // Uses the count after this write, so a fourth item joining three queued ones gives a
        // watermark of 4.
        _highWatermark = Math.Max(_highWatermark, _channel.Reader.Count);
        return true;
    }

    public ValueTask WriteAsync(T item, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (TryWriteLocked(item)) return ValueTask.CompletedTask;
            // The waiter is registered before the lock is released, so Snapshot never sees a
            // failed write without its waiter.
            LinkedListNode<long> waiter =
                _waitingWriters.AddLast(_clock.GetTimestamp());
            return WaitAndWriteAsync(item, waiter, token);
        }
    }

    private async ValueTask WaitAndWriteAsync(
        T item,
        LinkedListNode<long> waiter,
        CancellationToken token)
    {
        try
        {
            // True only means space may be free; another writer can take it first, so the loop
            // retries. False means the channel is completed.
            while (await _channel.Writer.WaitToWriteAsync(token).ConfigureAwait(false))
            {
                lock (_gate)
                {
                    // Rechecked after waking so that a cancelled writer never enqueues.
                    token.ThrowIfCancellationRequested();
                    if (TryWriteLocked(item))
                    {
                        _waitingWriters.Remove(waiter);
                        return;
                    }
                }
            }
            throw new ChannelClosedException();
        }
        finally
        {
            // Removes the waiter on cancellation or close; the List check skips nodes the success
            // path already removed.
            lock (_gate)
                if (waiter.List is not null) _waitingWriters.Remove(waiter);
        }
    }

    public bool TryRead([MaybeNullWhen(false)] out T item, out long admittedAt)
    {
        lock (_gate)
        {
            if (!_channel.Reader.TryRead(out Entry entry))
            {
                item = default;
                admittedAt = 0;
                return false;
            }
            _dequeued++;
            if (entry.IsRecord) _queuedRecords--;
            // Measured from write time, so an item written at t and read 40 ms later gives 40 ms;
            // the maximum is kept beside it.
            _lastQueueWait = _clock.GetElapsedTime(entry.Timestamp);
            if (_lastQueueWait.Value > _maxQueueWait)
                _maxQueueWait = _lastQueueWait.Value;
            item = entry.Value;
            admittedAt = entry.Timestamp;
            return true;
        }
    }

    /// <summary>
    /// Reads through TryRead so drained items are counted, and ends once the channel is completed
    /// and empty.
    /// </summary>
    public async IAsyncEnumerable<T> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken token = default)
    {
        while (await WaitToReadAsync(token).ConfigureAwait(false))
        {
            while (TryRead(out T item, out _))
                yield return item;
        }
    }

    public ValueTask<bool> WaitToReadAsync(CancellationToken token = default)
        => _channel.Reader.WaitToReadAsync(token);

    public bool TryComplete(Exception? error = null)
    {
        lock (_gate)
        {
            // Only the first completion succeeds; later calls return false and leave the recorded
            // error type unchanged.
            if (!_channel.Writer.TryComplete(error)) return false;
            _completed = true;
            _errorType = error?.GetType().Name;
            return true;
        }
    }

    public MarketCaptureQueueSnapshot Snapshot()
    {
        lock (_gate)
        {
            // One shared now keeps both ages in the snapshot measured at the same instant.
            long now = _clock.GetTimestamp();
            return new MarketCaptureQueueSnapshot
            {
                Stage = _stage,
                Capacity = _capacity,
                Enqueued = _enqueued,
                Dequeued = _dequeued,
                Queued = _channel.Reader.Count,
                HighWatermark = _highWatermark,
                WaitingWriters = _waitingWriters.Count,
                OldestQueuedAge = _channel.Reader.TryPeek(out Entry oldest)
                    ? _clock.GetElapsedTime(oldest.Timestamp, now)
                    : null,
                OldestWriterWait = _waitingWriters.First?.Value is { } started
                    ? _clock.GetElapsedTime(started, now)
                    : null,
                LastQueueWait = _lastQueueWait,
                MaxQueueWait = _maxQueueWait,
                EnqueuedRecords = _enqueuedRecords,
                QueuedRecords = _queuedRecords,
                WriterCompleted = _completed,
                ErrorType = _errorType
            };
        }
    }

    private readonly record struct Entry(T Value, long Timestamp, bool IsRecord);
}
