/*
 * Keeps one process-wide least-recently-used cache of decoded replay events behind a single lock.
 * A dictionary maps hex hash keys to nodes of a linked list ordered newest first, and a running
 * event total drives eviction from the tail. While any Hold handle is undisposed, nothing is
 * evicted.
 */
namespace DorneRa.Persistence.MarketStore;

using DorneRa.Domain;

/// <summary>
/// Bounded, process-wide cache of decoded replay blocks keyed by block hash, most recently
/// used first. Least recently used blocks are dropped once the event total exceeds the bound.
/// </summary>
internal static class SharedBlockCache
{
    internal const int MaxEvents = 150_000;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, LinkedListNode<(string Hash, IReadOnlyList<ReplayEvent> Events)>> Blocks =
        new(StringComparer.Ordinal);
    private static readonly LinkedList<(string Hash, IReadOnlyList<ReplayEvent> Events)> Recent = new();
    /// <summary>
    /// Sum of Events.Count across cached blocks; the bound applies to this total, not to the number
    /// of blocks.
    /// </summary>
    private static int _events;
    /// <summary>
    /// Count of undisposed Hold handles; while it is above zero, Trim evicts nothing.
    /// </summary>
    private static int _holds;

    /// <summary>Suspends trimming until the returned handle is disposed.</summary>
    public static IDisposable Hold()
    {
        lock (Gate) _holds++;
        return new Release();
    }

    private static void Trim()
    {
        while (_holds == 0 && _events > MaxEvents && Recent.Last is { } oldest)
        {
            Recent.RemoveLast();
            Blocks.Remove(oldest.Value.Hash);
            _events -= oldest.Value.Events.Count;
        }
    }

    public static bool TryGet(byte[] hash, out IReadOnlyList<ReplayEvent> events)
    {
        // The key is the hex text of the hash, so equal hash bytes from different arrays find the
        // same entry.
        var key = Convert.ToHexString(hash);
        lock (Gate)
        {
            if (Blocks.TryGetValue(key, out var node))
            {
                // A hit moves the node to the front, so it becomes the last to be evicted.
                Recent.Remove(node);
                Recent.AddFirst(node);
                events = node.Value.Events;
                return true;
            }
        }
        events = [];
        return false;
    }

    public static void Add(byte[] hash, IReadOnlyList<ReplayEvent> events)
    {
        var key = Convert.ToHexString(hash);
        lock (Gate)
        {
            // Without a hold, a block larger than the whole bound is skipped because Trim would
            // evict it at once; under a hold it stays until release.
            if (_holds == 0 && events.Count > MaxEvents) return;
            // A duplicate hash keeps the existing entry and its position.
            if (Blocks.ContainsKey(key)) return;
            Blocks[key] = Recent.AddFirst((key, events));
            _events += events.Count;
            Trim();
        }
    }

    private sealed class Release : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Repeated Dispose calls return here, so each handle decrements _holds only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (Gate)
            {
                _holds--;
                Trim();
            }
        }
    }
}
