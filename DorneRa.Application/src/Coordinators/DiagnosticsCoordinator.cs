using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// Coordinates in-memory and persisted diagnostics buffering.
/// </summary>
public sealed class DiagnosticsCoordinator
{
    private readonly IDiagnosticsStore _store;
    private readonly int _bufferSize;
    private readonly List<IBrokerDiagnosticsEvent> _buffer = [];
    private readonly Channel<IBrokerDiagnosticsEvent> _channel = Channel.CreateUnbounded<IBrokerDiagnosticsEvent>();
    private readonly object _gate = new();

    public DiagnosticsCoordinator(IDiagnosticsStore store, int bufferSize = 500)
    {
        _store = store;
        // Sizes below 50 are raised to 50, so a zero or negative value still keeps a usable
        // buffer.
        _bufferSize = Math.Max(50, bufferSize);
    }

    /// <summary>
    /// Gets the latest diagnostics entries.
    /// </summary>
    public IReadOnlyList<IBrokerDiagnosticsEvent> Snapshot()
    {
        lock (_gate)
        {
            // Copies under the lock so callers never see the list while it is being mutated.
            return _buffer.ToArray();
        }
    }

    /// <summary>
    /// Applies recording policy to persistence backends that support it.
    /// </summary>
    /// <param name="settings">Diagnostics settings that were saved by the UI.</param>
    public void ConfigureRecording(DebugWindowSettings settings)
    {
        if (_store is IConfigurableDiagnosticsStore configurable)
        {
            configurable.ConfigureRecording(settings.Normalize());
        }
    }

    /// <summary>
    /// Records a diagnostics entry.
    /// </summary>
    /// <param name="entry">Entry to record.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task RecordAsync(IBrokerDiagnosticsEvent entry, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Buffer is kept newest-first: the entry goes before the first strictly older one, so
            // equal timestamps land after existing entries. With none older, FindIndex gives -1
            // and it is appended.
            var insertIndex = _buffer.FindIndex(existing => entry.TimestampUtc > existing.TimestampUtc);
            if (insertIndex < 0)
            {
                _buffer.Add(entry);
            }
            else
            {
                _buffer.Insert(insertIndex, entry);
            }

            if (_buffer.Count > _bufferSize)
            {
                // Trims only the oldest tail, so the newest _bufferSize entries survive; e.g. 501
                // entries with size 500 drops one.
                _buffer.RemoveRange(_bufferSize, _buffer.Count - _bufferSize);
            }
        }

        // Runs outside the lock so store I/O does not block Snapshot or other writers; a store
        // failure skips the channel write but the entry stays buffered.
        await _store.AppendAsync(entry, cancellationToken);
        await _channel.Writer.WriteAsync(entry, cancellationToken);
    }

    /// <summary>
    /// Loads and merges recent persisted diagnostics into the in-memory support buffer.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task PrimeAsync(CancellationToken cancellationToken = default)
    {
        var persisted = await _store.LoadRecentAsync(_bufferSize, cancellationToken);
        lock (_gate)
        {
            var ordered = _buffer
                .Concat(persisted)
                .Distinct()
                .OrderByDescending(entry => entry.TimestampUtc)
                .Take(_bufferSize)
                .ToArray();
            _buffer.Clear();
            _buffer.AddRange(ordered);
        }
    }

    /// <summary>
    /// Streams newly recorded diagnostics entries.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Each entry is delivered to one reader only; concurrent readers split the stream.
        return _channel.Reader.ReadAllAsync(cancellationToken);
    }
}
