/*
 * A bounded, single-reader queue that tracks by sequence number which written items its consumer
 * has finished with. TryWrite numbers items under one shared lock and fails the whole stream
 * rather than blocking when the queue is full. ReadAllAsync counts an item as acknowledged only
 * when the consumer asks for the next one. DrainAsync waits, with a timeout, until everything
 * published so far is acknowledged. Any failure is sticky: it completes the channel and faults
 * every pending drain waiter.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace DorneRa.Streaming;

public sealed class AcknowledgedCaptureStream<T>
{
	/// <summary>
	/// Sequences start at 1 and rise by one per admitted item, which lets acknowledgement order be
	/// checked.
	/// </summary>
	private sealed record Entry(long Sequence, T Value);
	/// <summary>
	/// Through is the published count when the drain began; the waiter completes once the
	/// acknowledged count reaches it.
	/// </summary>
	private sealed record Waiter(long Through, TaskCompletionSource Completion);
	private readonly int _capacity;
	private readonly Channel<Entry> _channel;
	private readonly object _gate = new();
	private readonly HashSet<Waiter> _waiters = [];
	private readonly TimeSpan _timeout;
	private readonly TimeProvider _clock;
	private long _published;
	private long _acknowledged;
	private bool _reading;
	private bool _completed;
	private int _highWatermark;
	private long _rejected;
	private Exception? _failure;

	private static Channel<Entry> CreateChannel(int limit)
	{
		if (limit <= 0)
		{
			throw new ArgumentOutOfRangeException("capacity");
		}

		// With FullMode Wait, Writer.TryWrite returns false on a full queue instead of dropping an
		// item, and TryWrite turns that into a stream failure.
		return Channel.CreateBounded<Entry>(new BoundedChannelOptions(limit)
		{
			SingleReader = true,
			AllowSynchronousContinuations = false,
			FullMode = BoundedChannelFullMode.Wait
		});
	}

	public AcknowledgedCaptureStream(TimeSpan? drainTimeout = null, TimeProvider? timeProvider = null, int capacity = 100_000)
	{
		_capacity = capacity;
		_channel = CreateChannel(_capacity);
		_timeout = drainTimeout ?? TimeSpan.FromSeconds(10);
		_clock = timeProvider ?? TimeProvider.System;
	}

	public Exception? Failure
	{
		get { lock (_gate) { return _failure; } }
	}

	public AcknowledgedCaptureSnapshot Snapshot()
	{
		lock (_gate)
		{
			return new(_capacity, _channel.Reader.Count, _highWatermark, _published, _acknowledged, _rejected, _failure?.Message);
		}
	}

	public bool TryWrite(T item)
	{
		lock (_gate)
		{
			if (_completed || _failure is not null)
			{
				_rejected++;
				return false;
			}

			// The sequence is committed only after the channel accepts the entry, so a rejected
			// write leaves _published unchanged.
			var sequence = checked(_published + 1);
			if (!_channel.Writer.TryWrite(new Entry(sequence, item)))
			{
				_rejected++;
				Fail(new IOException($"Business capture queue capacity {_capacity} exceeded after {_published} admitted events. The recorded prefix is incomplete; restart capture with a new owner."));
				return false;
			}

			_published = sequence;
			_highWatermark = Math.Max(_highWatermark, _channel.Reader.Count);
			return true;
		}
	}

	public Task DrainAsync(CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		lock (_gate)
		{
			if (_failure is { } failure)
			{
				return Task.FromException(failure);
			}

			// With nothing outstanding, for example published 5 and acknowledged 5, there is
			// nothing to wait for.
			if (_acknowledged == _published)
			{
				return Task.CompletedTask;
			}

			// Asynchronous continuations keep awaiting code from running inside _gate when the
			// reader completes this waiter.
			var waiter = new Waiter(_published, new(TaskCreationOptions.RunContinuationsAsynchronously));
			_ = _waiters.Add(waiter);
			return AwaitAsync(waiter, token);
		}
	}

	private async Task AwaitAsync(Waiter waiter, CancellationToken token)
	{
		try
		{
			// After _timeout, measured on _clock, this throws TimeoutException; the finally block
			// still unregisters the waiter.
			await waiter.Completion.Task.WaitAsync(_timeout, _clock, token).ConfigureAwait(false);
		}
		finally
		{
			lock (_gate)
			{
				_ = _waiters.Remove(waiter);
			}
		}
	}

	public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken token = default)
	{
		lock (_gate)
		{
			if (_reading)
			{
				throw new InvalidOperationException("A business capture stream permits only one active reader.");
			}

			_reading = true;
		}

		long delivering = 0;
		try
		{
			while (await _channel.Reader.WaitToReadAsync(token).ConfigureAwait(false))
			{
				Entry entry;
				lock (_gate)
				{
					if (!_channel.Reader.TryRead(out entry))
					{
						continue;
					}
					delivering = entry.Sequence;
				}

				// Code after the yield runs only when the consumer requests another item, so
				// resuming acts as the acknowledgement. If the consumer stops here, delivering
				// stays nonzero.
				yield return entry.Value;

				lock (_gate)
				{
					// For example, with acknowledged at 3, entry 4 advances it to 4 and releases
					// waiters whose Through is 4 or less.
					if (entry.Sequence != _acknowledged + 1)
					{
						Fail(new InvalidDataException("A business capture event was not acknowledged in source order."));
					}
					else
					{
						_acknowledged = entry.Sequence;
						// The matches are copied with ToArray so the set can be changed inside the
						// loop.
						foreach (var waiter in _waiters.Where(item => item.Through <= _acknowledged).ToArray())
						{
							_ = waiter.Completion.TrySetResult();
							_ = _waiters.Remove(waiter);
						}
					}
				}

				delivering = 0;
			}
		}
		finally
		{
			lock (_gate)
			{
				_reading = false;
				if (delivering is not 0)
				{
					Fail(new InvalidOperationException("The business capture consumer stopped before acknowledging its current event."));
				}
				else if (_acknowledged != _published)
				{
					// The reader ended between items with work still unacknowledged, so only the
					// pending drains are faulted and the stream itself is not failed.
					foreach (var waiter in _waiters.ToArray())
					{
						_ = waiter.Completion.TrySetException(new InvalidOperationException("The business capture consumer stopped before draining accepted events."));
						_ = _waiters.Remove(waiter);
					}
				}
			}
		}
	}

	public void Complete(Exception? error = null)
	{
		lock (_gate)
		{
			if (error is not null)
			{
				Fail(error);
			}

			_completed = true;
			_ = _channel.Writer.TryComplete(error);
		}
	}

	private void Fail(Exception error)
	{
		// The first failure wins; later errors still complete the channel but are not recorded.
		_failure ??= error;
		_completed = true;
		_ = _channel.Writer.TryComplete(_failure);
		foreach (var waiter in _waiters)
		{
			_ = waiter.Completion.TrySetException(_failure);
		}
		_waiters.Clear();
	}
}

public sealed record AcknowledgedCaptureSnapshot(int Capacity, int Queued, int HighWatermark, long Published, long Acknowledged, long Rejected, string? Failure);
