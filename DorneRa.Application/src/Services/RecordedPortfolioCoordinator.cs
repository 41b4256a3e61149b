/*
 * Rebuilds per-account portfolio snapshots from recorded portfolio events, keyed by source
 * recording, account and connection, and keeps the newest 500 events as a journal. A
 * SnapshotStarted event binds a recording, account and generation to a connection, marks earlier
 * snapshots on that recording and connection as historical, and starts a fresh projection. Later
 * events find their connection through that binding and update the snapshot only while its
 * generation matches. An event with no recorded start produces a faulted placeholder entry
 * instead.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class RecordedPortfolioCoordinator
{
    /// <summary>
    /// Maps recording, account and generation to the connection named by that generation's
    /// SnapshotStarted event.
    /// </summary>
    private readonly Dictionary<(string Journal, string Account, string Generation), string> _connections = [];
    private readonly Dictionary<(string Journal, string Account, string Connection), PortfolioSnapshot> _states = [];
    private readonly Queue<RecordedPortfolioJournalEntry> _journal = [];

    public void Apply(ReplayEvent item)
    {
        var entry = item.Portfolio ?? throw new InvalidDataException("Missing portfolio event.");
        var source = item.SourceRecordingId ?? throw new InvalidDataException("Missing portfolio recording identity.");
        _journal.Enqueue(new(item.Sequence, source, entry));
        // Once more than 500 entries are held, the oldest are dropped, so the journal holds only
        // the newest 500.
        while (_journal.Count > 500)
            _journal.Dequeue();
        var archiveKey = (source, entry.Account, entry.Generation);

        if (entry.Kind == PortfolioEventKind.SnapshotStarted)
        {
            _connections[archiveKey] = entry.Connection;
            // Every snapshot on the same recording and connection, whatever its account, is marked
            // historical; the entry for this account is then replaced just below.
            foreach (var key in _states.Keys
                .Where(key => key.Journal == source && key.Connection == entry.Connection)
                .ToArray())
                _states[key] = _states[key] with
                {
                    State = PortfolioState.Historical,
                    Message = "Another account/generation was selected. These are last recorded values.",
                };
            _states[(source, entry.Account, entry.Connection)] = PortfolioProjection.Apply(new(), entry);
            return;
        }
        if (!_connections.TryGetValue(archiveKey, out var connection))
        {
            // The connection part of this key is "unknown:" plus the generation, so each orphan
            // generation gets one faulted entry that the next orphan event of that generation
            // overwrites.
            _states[(source, entry.Account, $"unknown:{entry.Generation}")] = new()
            {
                Account = entry.Account,
                Generation = entry.Generation,
                State = PortfolioState.Faulted,
                Message = $"No start of snapshot was recorded for this generation. {entry.Message}",
            };
            return;
        }

        var stateKey = (source, entry.Account, connection);
        // Events for a generation other than the snapshot's current one are ignored. Status-only
        // kinds update just the message, and all other kinds go through the projection.
        if (_states.TryGetValue(stateKey, out var current) && current.Generation == entry.Generation)
            _states[stateKey] = entry.Kind is PortfolioEventKind.SubscriptionStarted or PortfolioEventKind.Reconciliation
                or PortfolioEventKind.ConnectionRestored or PortfolioEventKind.SubscriptionFailed
                ? current with { Message = entry.Message }
                : PortfolioProjection.Apply(current, entry);
    }
    /// <summary>
    /// Sorted by recording, account, then connection, so the output does not depend on dictionary
    /// order.
    /// </summary>
    public IReadOnlyList<RecordedPortfolioSnapshot> Snapshot() => _states
        .OrderBy(pair => pair.Key.Journal).ThenBy(pair => pair.Key.Account).ThenBy(pair => pair.Key.Connection)
        .Select(pair => new RecordedPortfolioSnapshot(pair.Key.Journal, pair.Value)).ToArray();
    public IReadOnlyList<RecordedPortfolioJournalEntry> Journal() => _journal.ToArray();
}
