using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Shared access to the SQLite file of one store: the directory is created on first use, the
/// connection is not pooled (so the file is released as soon as a call ends), WAL lets a reader
/// run beside the writer, and the store's idempotent schema runs on every open. Documents are kept
/// as System.Text.Json payloads.
/// </summary>
internal static class SqliteStoreFile
{
    public static async Task<SqliteConnection> OpenAsync(string path, string schema, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        }.ToString());
        try
        {
            await connection.OpenAsync(token);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode = WAL;" + schema;
            await command.ExecuteNonQueryAsync(token);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>A null value is bound as SQL NULL.</summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>Runs one statement in its own connection and returns the number of rows it changed.</summary>
    public static async Task<int> ExecuteAsync(string path, string schema, string sql, CancellationToken token,
        params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(path, schema, token);
        await using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>Reads the JSON payloads of the first column, in the order the query gives.</summary>
    public static async Task<IReadOnlyList<T>> QueryAsync<T>(string path, string schema, string sql, CancellationToken token,
        params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(path, schema, token);
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(token);
        var items = new List<T>();
        while (await reader.ReadAsync(token))
            items.Add(Read<T>(reader.GetString(0)));
        return items;
    }

    /// <summary>
    /// Streams (sequence, payload) rows of a journal as the query orders them; the connection
    /// stays open while the caller enumerates.
    /// </summary>
    public static async IAsyncEnumerable<(long Sequence, T Item)> ReadJournalAsync<T>(string path, string schema, string sql,
        [EnumeratorCancellation] CancellationToken token, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(path, schema, token);
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            yield return (reader.GetInt64(0), Read<T>(reader.GetString(1)));
    }

    /// <summary>
    /// Schema of a business journal file (trading or portfolio): prefix_info holds the format
    /// version, set to the given one in a new file; prefix_events holds one JSON payload per event
    /// under a sequence that AUTOINCREMENT never reuses. The prefix is a constant of the store.
    /// </summary>
    public static string BusinessJournalSchema(string prefix, int version) => $"""
        CREATE TABLE IF NOT EXISTS {prefix}_info(version INTEGER NOT NULL);
        INSERT INTO {prefix}_info(version) SELECT {version} WHERE NOT EXISTS(SELECT 1 FROM {prefix}_info);
        CREATE TABLE IF NOT EXISTS {prefix}_events(
            sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            id TEXT NOT NULL,
            account TEXT NOT NULL,
            payload TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_{prefix}_events_account ON {prefix}_events(account, sequence);
        """;

    public static string Write<T>(T item) => JsonSerializer.Serialize(item);

    /// <summary>A payload that reads as JSON null is a damaged row, not a missing one.</summary>
    public static T Read<T>(string payload) =>
        JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("A stored record is empty.");
}
