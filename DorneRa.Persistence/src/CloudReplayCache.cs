using System.Text.Json;
using DorneRa.Application;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public static class CloudReplayCache
{
    public const string Quality =
        "Cloud market history for the selected contract and source. Downloaded through the DorneRa backend. Original capture lifecycle and global reception order are unavailable; collector bars use estimated availability. Accounts and order executions are absent. Backtests require explicit acceptance of estimated order.";
    public static async Task<ReplayArchiveDescriptor> CreateAsync(
        string path,
        ReplayInstrument definition,
        IAsyncEnumerable<ReplayEvent> events,
        string sourceIdentity,
        CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existence check sits outside the try block, so an existing file is refused and never
        // reaches the delete in the catch.
        if (File.Exists(path)) throw new IOException("Use a new cloud replay cache file.");
        try
        {
        // Pooling is off so that disposing the connection releases the file before it is inspected
        // or deleted below.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        await using (var connection = new SqliteConnection(builder.ToString()))
        {
            await connection.OpenAsync(token);
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL;" + SqliteReplayJournal.CreateSchemaSql +
                "CREATE TABLE staging(sequence INTEGER PRIMARY KEY, available_utc INTEGER NOT NULL,payload TEXT NOT NULL);";
            await command.ExecuteNonQueryAsync(token);
            // Staging, block writes, dropping the staging table and the metadata row all share
            // this one transaction and are committed together at the end.
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            long staged = 0;
            await foreach (var item in events.WithCancellation(token))
            {
                token.ThrowIfCancellationRequested();
                // Events are sorted by this timestamp later, so an unset value is rejected instead
                // of being stored.
                if (item.AvailableAtUtc == default)
                    throw new InvalidDataException("Cloud event has no availability timestamp.");
                command.CommandText = "INSERT INTO staging VALUES($sequence,$time,$payload)";
                command.Parameters.Clear();
                // The staged counter records arrival order and breaks ties between events with the
                // same availability time.
                command.Parameters.AddWithValue("$sequence", ++staged);
                command.Parameters.AddWithValue("$time", item.AvailableAtUtc.UtcTicks);
                command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(item));
                await command.ExecuteNonQueryAsync(token);
            }
            if (staged == 0) throw new InvalidDataException("The cloud recording is empty.");
            var blocks = new MarketStore.ReplayBlockStore(connection, transaction);
            var buffer = new List<ReplayEvent>(50_000);
            long sequence = 1;
            command.Parameters.Clear();
            // Example: arrivals A at t=5, B at t=3 and C at t=3 are read back as B, C, A.
            command.CommandText = "SELECT payload FROM staging ORDER BY available_utc, sequence";
            await using (var reader = await command.ExecuteReaderAsync(token))
                while (await reader.ReadAsync(token))
                {
                    var item = JsonSerializer.Deserialize<ReplayEvent>(reader.GetString(0))!;
                    // Before the first sorted event, an instrument-definition event is written as
                    // sequence 1, stamped with that earliest event's availability time.
                    if (sequence == 1)
                        buffer.Add(new ReplayEvent
                        {
                            Sequence = 1,
                            AvailableAtUtc = item.AvailableAtUtc.ToUniversalTime(),
                            Kind = ReplayEventKind.Instrument,
                            InstrumentKey = definition.Instrument.StableKey,
                            Definition = definition
                        });
                    // Stored events are renumbered from 2 onward in sorted order, so B, C and A
                    // from the example get 2, 3 and 4.
                    buffer.Add(item with { Sequence = ++sequence });
                    // Events are written in blocks of 50,000 to limit how many are held in memory.
                    if (buffer.Count >= 50_000)
                    {
                        await blocks.AppendAsync(buffer, token);
                        buffer.Clear();
                    }
                }
            // Writes the events left over after the last full block.
            await blocks.AppendAsync(buffer, token);
            command.CommandText = "DROP TABLE staging";
            await command.ExecuteNonQueryAsync(token);
            command.Parameters.Clear();
            // Records the source identity and the quality message so they are stored with the
            // replay data.
            command.CommandText =
                "CREATE TABLE cloud_history_info(source_identity TEXT NOT NULL,quality_message TEXT NOT NULL); INSERT INTO cloud_history_info VALUES($source,$quality);";
            command.Parameters.AddWithValue("$source", sourceIdentity);
            command.Parameters.AddWithValue("$quality", Quality);
            await command.ExecuteNonQueryAsync(token);
            transaction.Commit();
        }
        // Runs after the connection is disposed and builds the returned descriptor by reading the
        // finished file.
        return await new V4ReplayArchive().InspectAsync(path, token);
        }
        catch
        {
            // Any failure after the existence check removes the partial file, then the original
            // exception is rethrown.
            File.Delete(path);
            throw;
        }
    }
}
