/*
 * Accepts each key once while it stays among the most recent claimed keys; the oldest key is
 * evicted first.
 */
namespace DorneRa.Application.Services;

/// <summary>Ograniczona pamiec ostatnich kluczy: kazdy klucz przyjmowany jest tylko raz.</summary>
public sealed class RecentNotificationGuard
{
    private int _capacity;
    private readonly HashSet<string> _keys;
    private readonly Queue<string> _order;

    public RecentNotificationGuard(int capacity = 2048)
    {
        _capacity = capacity;
        _keys = new HashSet<string>(StringComparer.Ordinal);
        _order = new Queue<string>();
    }

    public bool TryClaim(string key)
    {
        if (!_keys.Add(key)) return false;
        _order.Enqueue(key);
        // Capacity below one acts as one; with capacity 2, claiming a, b, c evicts a.
        while (_order.Count > Math.Max(1, _capacity))
            _keys.Remove(_order.Dequeue());
        return true;
    }
}
