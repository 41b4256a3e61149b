using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence.MarketStore;

/// <summary>
/// Local retention of a journal day file. Removing the raw tier deletes the event blocks once the
/// cloud has confirmed them, but keeps the commit ledger (sequences, times, identity), so the file
/// still reports its head and no later reader mistakes the removed rows for a gap of its own.
/// </summary>
internal static class MarketJournalRetention
{
    private const string Table = "replay_retention";

    public static async Task<bool> IsRawRemovedAsync(SqliteConnection connection, SqliteTransaction? transaction = null, CancellationToken token = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table";
        command.Parameters.AddWithValue("$table", Table);
        if ((long)(await command.ExecuteScalarAsync(token) ?? 0L) == 0) return false;
        command.CommandText = "SELECT COUNT(*) FROM " + Table + " WHERE singleton=1";
        return (long)(await command.ExecuteScalarAsync(token) ?? 0L) != 0;
    }

    /// <summary>Marks the removal and deletes the blocks in one transaction, then gives the space back.</summary>
    public static async Task RemoveRawAsync(SqliteConnection connection, CancellationToken token)
    {
        await using (var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS " + Table + " (singleton INTEGER PRIMARY KEY CHECK(singleton=1), raw_removed_utc TEXT NOT NULL);" +
                "INSERT OR IGNORE INTO " + Table + "(singleton, raw_removed_utc) VALUES(1, $removed);" +
                "DELETE FROM replay_blocks;";
            command.Parameters.AddWithValue("$removed", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(token);
            await transaction.CommitAsync(token);
        }
        await using var vacuum = connection.CreateCommand();
        vacuum.CommandText = "VACUUM";
        await vacuum.ExecuteNonQueryAsync(token);
    }
}
