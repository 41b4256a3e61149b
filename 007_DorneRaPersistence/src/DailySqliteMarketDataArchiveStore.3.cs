using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Streaming;

using DorneRa.Domain.Time;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;


public sealed partial class DailySqliteMarketDataArchiveStore : IMarketDataArchiveStore, IMarketDataArchiveReader, ICommittedMarketSource, IPrimedCommittedMarketSource
{
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // The memo is keyed by the full path, so relative and absolute names of one file share a
        // single entry.
        var path = System.IO.Path.GetFullPath(connection.DataSource);
        var observedBeforeOpen = SqliteSchemaMemo.Observe(path);
        if (SqliteSchemaMemo.IsEnsured(SchemaMemoScope, path, observedBeforeOpen))
            return;
        var command = connection.CreateCommand();
        using (command)
        {
            command.CommandText = """
                PRAGMA busy_timeout = 5000; PRAGMA synchronous = NORMAL; PRAGMA foreign_keys = ON;
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The file is marked ensured only after migrations succeed. If they throw, the next call
        // runs them again.
        await ApplyMigrationsAsync(connection, cancellationToken);SqliteSchemaMemo.MarkEnsured(SchemaMemoScope, path);
    }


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
            // Any row means the index exists. ExecuteScalar returns null when there is no row.
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
        }
    }



    private static async Task UpsertDailyBarAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        DailyBarSnapshot bar,
        CancellationToken cancellationToken = default)
    {
        // The WHERE clause compares the stored values with the values the update would write,
        // including the close kept when stored evidence exists and the incoming bar has none. When
        // the tuples match, SQLite skips the write, so the file is not modified.
        var command = SqliteStatementCache.Rent(connection, transaction, """
            INSERT INTO daily_bars (
                date,
                timestamp_utc,
                instrument_key,
                open,
                high,
                low,
                close,
                volume,
                close_evidence_json)
            VALUES (
                $date,
                $timestamp_utc,
                $instrument_key,
                $open,
                $high,
                $low,
                $close,
                $volume,
                $close_evidence_json)
            ON CONFLICT(instrument_key, date) DO UPDATE SET
                timestamp_utc = excluded.timestamp_utc,
                open = excluded.open,
                high = excluded.high,
                low = excluded.low,
                close = CASE WHEN daily_bars.close_evidence_json IS NOT NULL AND excluded.close_evidence_json IS NULL
                    THEN daily_bars.close ELSE excluded.close END,
                volume = excluded.volume,
                close_evidence_json = COALESCE(excluded.close_evidence_json, daily_bars.close_evidence_json)
            -- Compare the resulting values (close kept with its evidence), never the reception time:
            -- an unchanged daily bar must not rewrite past days' files (26/11/2026).
            WHERE (daily_bars.open, daily_bars.high, daily_bars.low, daily_bars.close, daily_bars.volume, daily_bars.close_evidence_json)
                IS NOT (excluded.open, excluded.high, excluded.low,
                    CASE WHEN daily_bars.close_evidence_json IS NOT NULL AND excluded.close_evidence_json IS NULL
                        THEN daily_bars.close ELSE excluded.close END,
                    excluded.volume, COALESCE(excluded.close_evidence_json, daily_bars.close_evidence_json));
            """);
        // The date is written as invariant yyyy-MM-dd text, so it is part of the (instrument_key,
        // date) conflict key. A different format would create a second row for the same day
        // instead of updating the first.
        command.Parameters.AddWithValue(
            "$date",
            bar.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The round-trip "O" format keeps the full precision and offset, so the same instant
        // always produces the same text.
        command.Parameters.AddWithValue(
            "$timestamp_utc",
            bar.TimestampUtc.ToString("O", CultureInfo.InvariantCulture));
        // The key is normalized before binding so that spellings of one instrument hit the same
        // conflict key and do not add duplicate rows.
        command.Parameters.AddWithValue(
            "$instrument_key",
            NormalizeInstrumentKey(bar.InstrumentKey));
        AddDecimal(command, "$open", bar.Open);
        AddDecimal(command, "$high", bar.High);
        AddDecimal(command, "$low", bar.Low);
        AddDecimal(command, "$close", bar.Close);
        command.Parameters.AddWithValue("$volume", bar.Volume);
        // A null CloseEvidence is bound as SQL NULL, not as JSON "null", so the COALESCE and IS
        // NOT NULL tests in the statement keep the stored evidence and the stored close.
        command.Parameters.AddWithValue(
             "$close_evidence_json",
            bar.CloseEvidence is null ? DBNull.Value : JsonSerializer.Serialize(bar.CloseEvidence));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }



    private static async Task UpsertHistoricalBarAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HistoricalBarSnapshot bar,
        CancellationToken cancellationToken = default)
    {
         // The conflict key includes bar size, what-to-show and trading-hours flag, so the same
         // timestamp can hold one row per request shape. Only the measured values are compared, so
         // a bar received again at startup writes nothing.
         var command = SqliteStatementCache.Rent(connection, transaction, """
            INSERT INTO historical_bars (
                timestamp_utc,
                instrument_key,
                bar_size,
                what_to_show,
                use_regular_trading_hours,
                open,
                high,
                low,
                close,
                wap,
                volume,
                trade_count)
            VALUES (
                $timestamp_utc,
                $instrument_key,
                $bar_size,
                $what_to_show,
                $use_regular_trading_hours,
                $open,
                $high,
                $low,
                $close,
                $wap,
                $volume,
                $trade_count)
            ON CONFLICT(instrument_key, timestamp_utc, bar_size, what_to_show, use_regular_trading_hours) DO UPDATE SET
                open = excluded.open,
                high = excluded.high,
                low = excluded.low,
                close = excluded.close,
                wap = excluded.wap,
                volume = excluded.volume,
                trade_count = excluded.trade_count
            -- A bar sent again at each startup must not rewrite past days' files (26/11/2026).
            WHERE (historical_bars.open, historical_bars.high, historical_bars.low, historical_bars.close,
                   historical_bars.wap, historical_bars.volume, historical_bars.trade_count)
                IS NOT (excluded.open, excluded.high, excluded.low, excluded.close,
                   excluded.wap, excluded.volume, excluded.trade_count);
            """);
        BindHistoricalBar(command, bar);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    private static async Task UpsertRealtimeBarAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        RealtimeBarSnapshot bar,
        CancellationToken cancellationToken = default)
    {
        // Rows with no source, partial flag or volume gap store a NULL observation_json. An update
        // happens only when the incoming bar's quality is at least the quality derived from the
        // stored observation, and when the values really differ. Two NULL observations never
        // overwrite each other, so a plain bar sent again leaves the first row as it is.
        var command = SqliteStatementCache.Rent(connection, transaction,
            "INSERT INTO realtime_bars (\r\n    timestamp_utc,\r\n    instrument_key,\r\n    open,\r\n    high,\r\n    low,\r\n    close,\r\n    wap,\r\n    volume,\r\n    trade_count, observation_json)\r\nVALUES (\r\n    $timestamp_utc,\r\n    $instrument_key,\r\n    $open,\r\n    $high,\r\n    $low,\r\n    $close,\r\n    $wap,\r\n    $volume,\r\n    $trade_count, $observation_json)\r\nON CONFLICT(instrument_key, timestamp_utc) DO UPDATE SET\r\n    open=excluded.open, high=excluded.high, low=excluded.low, close=excluded.close,\r\n    wap=excluded.wap, volume=excluded.volume, trade_count=excluded.trade_count, observation_json=excluded.observation_json\r\nWHERE $quality >= " + MarketBarProjectionQuality.Sql("realtime_bars.observation_json") + "\r\n    AND NOT ($observation_json IS NULL AND realtime_bars.observation_json IS NULL)\r\n    AND (realtime_bars.open, realtime_bars.high, realtime_bars.low, realtime_bars.close, realtime_bars.wap,\r\n         realtime_bars.volume, realtime_bars.trade_count, realtime_bars.observation_json)\r\n        IS NOT (excluded.open, excluded.high, excluded.low, excluded.close, excluded.wap,\r\n         excluded.volume, excluded.trade_count, excluded.observation_json)");
        command.Parameters.AddWithValue("$timestamp_utc", bar.TimestampUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$instrument_key", NormalizeInstrumentKey(bar.InstrumentKey));
        AddDecimal(command, "$open", bar.Open);
        AddDecimal(command, "$high", bar.High);
        AddDecimal(command, "$low", bar.Low);
        AddDecimal(command, "$close", bar.Close);
        AddDecimal(command, "$wap", bar.Wap);
        command.Parameters.AddWithValue("$volume", bar.Volume);
        command.Parameters.AddWithValue("$trade_count", bar.TradeCount);
        command.Parameters.AddWithValue("$quality", MarketBarQuality.Priority(bar));
        // Observation JSON is kept only when it carries information beyond the values: a known
        // source, a partial bar or a volume gap. Otherwise it is NULL, which the conflict clause
        // above relies on.
        command.Parameters.AddWithValue("$observation_json", bar.Source != MarketTradeSource.BrokerBars || bar.IsPartial || bar.HasVolumeGap
            ? JsonSerializer.Serialize(bar) : DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }




    /// <summary>
    /// Returns null when no file exists for the day, so callers can tell "no archive" apart from an
    /// empty one. A read-only open never creates or changes the file.
    /// </summary>
    private async Task<SqliteConnection?> OpenCommittedArchiveAsync(
        MarketDate marketDate,
        CancellationToken cancellationToken)
    {
        var path = GetArchivePath(marketDate);

        if (!File.Exists(path))
        {
            return null;
        }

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
            // On a failed open the connection is disposed before rethrowing, so no handle is left
            // behind. On success the caller owns the connection.
            await connection.DisposeAsync();
            throw;
        }
    }
}
