/*
 * Opens one market date's archive file as a read-only SQLite connection, returning null when no
 * file exists for that date, and checks an open database's schema for a named index. The caller
 * owns the returned connection and must dispose it. If opening fails, the connection is disposed
 * here before the error is rethrown.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Streaming;

using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;


public sealed partial class DailySqliteMarketDataArchiveStore : IMarketDataArchiveStore, IMarketDataArchiveReader, ICommittedMarketSource, IPrimedCommittedMarketSource
{
    /// <summary>
    /// Matches only rows of type index, so a table or view with the same name gives false.
    /// </summary>
    private static async Task<bool> IndexExistsAsync(SqliteConnection connection, string indexName, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = """
                SELECT 1
                FROM sqlite_master
                WHERE type = 'index'
                  AND name = $name
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$name", indexName);
            // With LIMIT 1, a match yields 1; no matching row yields null.
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
        }
    }



    private async Task<SqliteConnection?> OpenCommittedArchiveAsync(
        DateOnly marketDate,
        CancellationToken cancellationToken)
    {
        var path = GetArchivePath(marketDate);

        // A date with no archive file returns null instead of throwing.
        if (!File.Exists(path))
        {
            return null;
        }

        // With pooling off, disposing the connection closes the file instead of keeping it open in
        // a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // Only a successful open hands the connection to the caller.
            await connection.DisposeAsync();
            throw;
        }
    }
}
