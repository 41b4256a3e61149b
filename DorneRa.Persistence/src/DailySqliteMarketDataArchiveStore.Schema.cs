using System.Data.Common;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed partial class DailySqliteMarketDataArchiveStore : IMarketDataArchiveStore, IMarketDataArchiveReader, ICommittedMarketSource, IPrimedCommittedMarketSource
{
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();

        // Every statement uses IF NOT EXISTS or an upsert, so running this on an existing file
        // leaves its data in place. The CHECK (id = 1) allows only one row in archive_schema_info,
        // and the ON CONFLICT clause overwrites its version with 4 on each run.
        command.CommandText = $"""
PRAGMA busy_timeout = 5000;
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
PRAGMA foreign_keys = ON;

CREATE TABLE IF NOT EXISTS archive_schema_info (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    schema_version INTEGER NOT NULL
);

INSERT INTO archive_schema_info (id, schema_version)
VALUES (1, {4})
ON CONFLICT(id) DO UPDATE SET
    schema_version = excluded.schema_version;

CREATE TABLE IF NOT EXISTS realtime_bars (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    instrument_key TEXT NOT NULL,
    open TEXT NOT NULL,
    high TEXT NOT NULL,
    low TEXT NOT NULL,
    close TEXT NOT NULL,
    wap TEXT NOT NULL,
    volume INTEGER NOT NULL,
    trade_count INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS historical_bars (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    instrument_key TEXT NOT NULL,
    bar_size TEXT NOT NULL,
    what_to_show TEXT NOT NULL,
    use_regular_trading_hours INTEGER NOT NULL,
    open TEXT NOT NULL,
    high TEXT NOT NULL,
    low TEXT NOT NULL,
    close TEXT NOT NULL,
    wap TEXT NOT NULL,
    volume INTEGER NOT NULL,
    trade_count INTEGER NOT NULL,
    UNIQUE(instrument_key, timestamp_utc, bar_size, what_to_show, use_regular_trading_hours)
);

CREATE TABLE IF NOT EXISTS daily_bars (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    date TEXT NOT NULL,
    timestamp_utc TEXT NOT NULL,
    instrument_key TEXT NOT NULL,
    open TEXT NOT NULL,
    high TEXT NOT NULL,
    low TEXT NOT NULL,
    close TEXT NOT NULL,
    volume INTEGER NOT NULL,
    UNIQUE(instrument_key, date)
);

CREATE INDEX IF NOT EXISTS ix_realtime_bars_instrument_time
    ON realtime_bars (instrument_key, timestamp_utc);

CREATE INDEX IF NOT EXISTS ix_historical_bars_instrument_size_time
    ON historical_bars (instrument_key, bar_size, timestamp_utc);

CREATE INDEX IF NOT EXISTS ix_daily_bars_instrument_time
    ON daily_bars (instrument_key, timestamp_utc);
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
        await SqliteReplayJournal.EnsureDayFileAsync(connection, cancellationToken);
        // These columns are added after table creation so that files made before the columns
        // existed also gain them; new rows may leave them NULL.
        await AddColumnIfMissingAsync(connection, "daily_bars", "close_evidence_json", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(connection, "realtime_bars", "observation_json", "TEXT NULL", cancellationToken);
        await EnsureRealtimeBarsUniqueIndexAsync(connection, cancellationToken);
    }

    private static async ValueTask EnsureRealtimeBarsUniqueIndexAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The duplicate cleanup below runs only while the unique index is missing, so once the
        // index is built this method does nothing more.
        if (await IndexExistsAsync(connection, "ux_realtime_bars_instrument_time", cancellationToken))
        {
            return;
        }

        SqliteCommand command = connection.CreateCommand();

        // CREATE UNIQUE INDEX fails if duplicates exist, so they are deleted first, keeping the
        // lowest id in each (instrument_key, timestamp_utc) group. For example, rows with ids 5, 7
        // and 9 sharing a key and time leave only id 5.
        command.CommandText = """
DELETE FROM realtime_bars
WHERE id NOT IN (
    SELECT MIN(id)
    FROM realtime_bars
    GROUP BY instrument_key, timestamp_utc
);

CREATE UNIQUE INDEX IF NOT EXISTS ux_realtime_bars_instrument_time
    ON realtime_bars (instrument_key, timestamp_utc);
""";

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<bool> ColumnExistsAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)});";

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            if (String.Equals(reader.GetString(reader.GetOrdinal("name")), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
