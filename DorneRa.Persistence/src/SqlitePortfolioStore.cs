using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// The portfolio journal: an append-only SQLite business journal (portfolio_info holding the
/// format version, portfolio_events holding one JSON payload per event, the file that the
/// portfolio replay reader opens as a recording) plus the last ready snapshot of each account and
/// connection. Sequence numbers start at 1 and are never reused.
/// </summary>
public sealed class SqlitePortfolioStore(string path) : IPortfolioStore
{
    // A new journal starts at version 2, an untracked journal; a tracked capture raises it to 3.
    private static readonly string Schema = SqliteStoreFile.BusinessJournalSchema("portfolio", 2) + """
        CREATE TABLE IF NOT EXISTS portfolio_snapshots(
            account TEXT NOT NULL,
            connection TEXT NOT NULL,
            payload TEXT NOT NULL,
            PRIMARY KEY(account, connection));
        """;

    public async Task AppendAsync(PortfolioEvent item, CancellationToken cancellationToken = default)
    {
        // Validates the event and refuses capture markers, which only the journal's capture
        // writer adds.
        var payload = BusinessJournalPayload.Serialize(item);
        await SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO portfolio_events(id,account,payload) VALUES($id,$account,$payload)", cancellationToken,
            ("$id", item.Id), ("$account", item.Account), ("$payload", payload));
    }

    /// <summary>Replaces the snapshot kept for the same account and connection.</summary>
    public Task SaveSnapshotAsync(PortfolioSnapshot snapshot, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO portfolio_snapshots(account,connection,payload) VALUES($account,$connection,$payload) " +
            "ON CONFLICT(account, connection) DO UPDATE SET payload=excluded.payload", cancellationToken,
            ("$account", snapshot.Account), ("$connection", snapshot.Connection), ("$payload", SqliteStoreFile.Write(snapshot)));

    /// <summary>
    /// Null when nothing was saved for this account and connection: PortfolioService then has no
    /// baseline to reconcile the new capture against.
    /// </summary>
    public async Task<PortfolioSnapshot> LoadSnapshotAsync(
        string account,
        string connection,
        CancellationToken cancellationToken = default) =>
        (await SqliteStoreFile.QueryAsync<PortfolioSnapshot>(path, Schema,
            "SELECT payload FROM portfolio_snapshots WHERE account=$account AND connection=$connection", cancellationToken,
            ("$account", account), ("$connection", connection))).SingleOrDefault()!;

    /// <summary>The latest limit entries of the account, oldest first.</summary>
    public async Task<IReadOnlyList<PortfolioJournalEntry>> ReadJournalAsync(
        string account,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        var entries = new List<PortfolioJournalEntry>();
        await foreach (var (sequence, item) in SqliteStoreFile.ReadJournalAsync<PortfolioEvent>(path, Schema,
            "SELECT sequence, payload FROM (SELECT sequence, payload FROM portfolio_events WHERE account=$account " +
            "ORDER BY sequence DESC LIMIT $limit) ORDER BY sequence",
            cancellationToken, ("$account", account), ("$limit", limit)))
            entries.Add(new PortfolioJournalEntry(sequence, item));
        return entries;
    }
}
