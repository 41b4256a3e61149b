using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// The trading event journal: an append-only SQLite business journal (trading_info holding the
/// format version, trading_events holding one JSON payload per event), the file that the trading
/// replay reader opens as a recording. Sequence numbers start at 1, are never reused, and reads
/// yield in sequence order.
/// </summary>
public sealed class SqliteTradingStore(string path) : ITradingStore
{
    // A new journal starts at version 14, a journal whose events carry no versioned feature.
    // TradingComponentFormat raises it (15 to 20) with the first event that needs a newer reader,
    // and a tracked capture raises it to 21.
    private static readonly string Schema = SqliteStoreFile.BusinessJournalSchema("trading", 14);

    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task AppendAsync(TradingEvent item, CancellationToken cancellationToken = default)
    {
        // Validates the event and refuses capture markers, which only the journal's capture
        // writer adds.
        var payload = BusinessJournalPayload.Serialize(item);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await SqliteStoreFile.OpenAsync(path, Schema, cancellationToken);
            await using var transaction = connection.BeginTransaction();
            // The format version rises in the same transaction as the event that needs it.
            await TradingComponentFormat.UpgradeAsync(connection, transaction, payload, cancellationToken);
            await using var command = SqliteStoreFile.Command(connection,
                "INSERT INTO trading_events(id,account,payload) VALUES($id,$account,$payload)",
                ("$id", item.Id), ("$account", item.Account), ("$payload", payload));
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public IAsyncEnumerable<TradingJournalEntry> ReadAsync(CancellationToken cancellationToken = default) =>
        ReadAfterAsync(0, cancellationToken);

    /// <summary>
    /// Only the entries after the sequence are read from the file; a negative sequence throws
    /// before any read.
    /// </summary>
    public async IAsyncEnumerable<TradingJournalEntry> ReadAfterAsync(
        long sequence,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        await foreach (var (stored, item) in SqliteStoreFile.ReadJournalAsync<TradingEvent>(path, Schema,
            "SELECT sequence, payload FROM trading_events WHERE sequence > $after ORDER BY sequence",
            cancellationToken, ("$after", sequence)))
            yield return new TradingJournalEntry(stored, item);
    }
}
