/*
 * Writes runtime trace entries and broker diagnostics events into one SQLite file per local
 * calendar day under a root folder. Each append takes a single-slot semaphore and picks the day's
 * file from the entry's timestamp. It then opens a fresh unpooled connection, creates the schema
 * the first time this instance touches that path, and inserts one row. The semaphore also guards
 * the set of initialized paths. Reading recent events is not supported and yields an empty list.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed class DailySqliteRuntimeTraceStore :
    IRuntimeTraceStore,
    IDiagnosticsStore
{
    private readonly string _rootPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds paths whose schema this instance has ensured; only touched inside OpenConnectionAsync,
    /// which runs under _gate. It is not persisted, so a new instance reruns the idempotent schema
    /// script once per file.
    /// </summary>
    private readonly HashSet<string> _initializedDatabases = new(StringComparer.Ordinal);

    public DailySqliteRuntimeTraceStore(string rootPath)
    {
        // A relative root resolves against the application base directory, not the current working
        // directory; "traces" becomes the base directory plus "traces".
        _rootPath = Path.IsPathRooted(rootPath)
            ? rootPath
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rootPath));
    }

    public async ValueTask AppendAsync(
        RuntimeTraceEntry entry,
        CancellationToken cancellationToken = default)
    {
        // The try begins after the wait, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The file follows the entry's own timestamp, not the current time, so a late-arriving
            // entry still lands in its day's file.
            var databasePath = ResolveDatabasePath(entry.TimestampUtc);
            await using var connection = await OpenConnectionAsync(databasePath, cancellationToken)
                .ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO runtime_trace (
                    timestamp_utc,
                    component,
                    event_name,
                    severity,
                    message,
                    payload
                ) VALUES (
                    $timestamp_utc,
                    $component,
                    $event_name,
                    $severity,
                    $message,
                    $payload
                );
                """;

            // Round-trip text keeps fractional seconds and the offset. The timestamp indexes
            // compare this text, which matches time order when entries share one offset.
            command.Parameters.AddWithValue("$timestamp_utc", entry.TimestampUtc.ToString("O"));
            command.Parameters.AddWithValue("$component", entry.Component);
            command.Parameters.AddWithValue("$event_name", entry.EventName);
            command.Parameters.AddWithValue("$severity", entry.Severity);
            command.Parameters.AddWithValue("$message", entry.Message);
            command.Parameters.AddWithValue(
                "$payload",
                (object?)entry.Payload ?? DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask AppendAsync(
        IBrokerDiagnosticsEvent entry,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var databasePath = ResolveDatabasePath(entry.TimestampUtc);
            await using var connection = await OpenConnectionAsync(databasePath, cancellationToken)
                .ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO broker_diagnostics (
                    timestamp_utc,
                    severity,
                    kind,
                    source,
                    message,
                    request_id,
                    instrument_key,
                    error_code,
                    payload
                ) VALUES (
                    $timestamp_utc,
                    $severity,
                    $kind,
                    $source,
                    $message,
                    $request_id,
                    $instrument_key,
                    $error_code,
                    $payload
                );
                """;

            command.Parameters.AddWithValue("$timestamp_utc", entry.TimestampUtc.ToString("O"));
            // Enum values are stored as member names, so renaming a member changes what new rows
            // contain.
            command.Parameters.AddWithValue("$severity", entry.Severity.ToString());
            command.Parameters.AddWithValue("$kind", entry.Kind.ToString());
            command.Parameters.AddWithValue("$source", entry.Source);
            command.Parameters.AddWithValue("$message", entry.Message);
            // Optional fields become SQL NULL; request_id and error_code land in INTEGER NULL
            // columns.
            command.Parameters.AddWithValue("$request_id", (object?)entry.RequestId ?? DBNull.Value);
            command.Parameters.AddWithValue(
                "$instrument_key",
                (object?)entry.InstrumentKey ?? DBNull.Value);
            command.Parameters.AddWithValue("$error_code", (object?)entry.ErrorCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$payload", (object?)entry.Payload ?? DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask<IReadOnlyList<IBrokerDiagnosticsEvent>> LoadRecentAsync(
        int take,
        CancellationToken cancellationToken = default)
    {
        // This store is optimized for append-heavy diagnostic ingestion.
        return ValueTask.FromResult<IReadOnlyList<IBrokerDiagnosticsEvent>>(
            Array.Empty<IBrokerDiagnosticsEvent>());
    }

    private async ValueTask<SqliteConnection> OpenConnectionAsync(
        string databasePath,
        CancellationToken cancellationToken)
    {
        // Called on every open and does nothing if the folder exists. The root path is the
        // fallback when the database path has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath) ?? _rootPath);

        // With pooling off, each append opens and closes the file itself, so no handle stays open
        // between writes.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Pooling = false
        };

        var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // HashSet.Add returns true only on the first sighting, so the schema script runs once per
        // path per instance.
        if (_initializedDatabases.Add(databasePath))
        {
            await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        return connection;
    }

    private static async Task EnsureSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Every statement is idempotent: tables and indexes use IF NOT EXISTS, and the single
        // schema_info row (id pinned to 1 by CHECK) is inserted with ON CONFLICT DO NOTHING. WAL
        // mode is recorded in the database file itself.
        command.CommandText = """
            PRAGMA journal_mode = WAL;

            CREATE TABLE IF NOT EXISTS schema_info (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                schema_version INTEGER NOT NULL
            );

            INSERT INTO schema_info (id, schema_version)
            VALUES (1, 1)
            ON CONFLICT(id) DO NOTHING;

            CREATE TABLE IF NOT EXISTS runtime_trace (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp_utc TEXT NOT NULL,
                component TEXT NOT NULL,
                event_name TEXT NOT NULL,
                severity TEXT NOT NULL,
                message TEXT NOT NULL,
                payload TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_runtime_trace_timestamp
                ON runtime_trace (timestamp_utc);

            CREATE INDEX IF NOT EXISTS ix_runtime_trace_component_event
                ON runtime_trace (component, event_name, timestamp_utc);

            CREATE TABLE IF NOT EXISTS broker_diagnostics (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp_utc TEXT NOT NULL,
                severity TEXT NOT NULL,
                kind TEXT NOT NULL,
                source TEXT NOT NULL,
                message TEXT NOT NULL,
                request_id INTEGER NULL,
                instrument_key TEXT NULL,
                error_code INTEGER NULL,
                payload TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_broker_diagnostics_timestamp
                ON broker_diagnostics (timestamp_utc);

            CREATE INDEX IF NOT EXISTS ix_broker_diagnostics_kind_source
                ON broker_diagnostics (kind, source, timestamp_utc);
            """;

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private string ResolveDatabasePath(DateTimeOffset timestampUtc)
    {
        // File boundaries follow the machine's local midnight. An entry at 23:30 UTC on a machine
        // at UTC+2 goes into the next local day's file.
        var localDate = timestampUtc.ToLocalTime();
        return Path.Combine(_rootPath, $"{localDate:yyyy-MM-dd}.sqlite");
    }
}
