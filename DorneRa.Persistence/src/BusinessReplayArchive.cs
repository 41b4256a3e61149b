/*
 * Reads a SQLite event journal read-only and turns it into replay events. ScanAsync walks the rows
 * up to a rowid bound, in rowid order. On the way it checks the format version and each payload,
 * feeds capture markers to BusinessCaptureReplay, and builds a SHA-256 fingerprint, the time
 * range, the row count, the last rowid and a source id. InspectAsync scans every row to build a
 * descriptor. ReadAsync reopens the file, rescans up to the descriptor's LastSequence, rejects any
 * change in count or fingerprint, and then streams the same rows. Subclasses supply the per-type
 * hooks for markers, received times, checks and conversion.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Reader shared by the trading and portfolio journals: a <c>{prefix}_info(version)</c> row and the
/// <c>{prefix}_events(id, account, payload[, capture_segment])</c> rows in insertion (rowid) order,
/// each payload one serialized event. Capture markers and writer segments are checked by
/// <see cref="BusinessCaptureReplay"/>; the fingerprint covers every payload and its segment.
/// </summary>
internal abstract class BusinessReplayArchive<T>(string prefix, int maximumVersion, ReplayRecordingKind kind) : IReplayArchive
    where T : class
{
    /// <summary>
    /// Keeps the payload text exactly as stored, because the fingerprint and the source id hash
    /// these bytes rather than a reserialized item.
    /// </summary>
    private sealed record Row(long Sequence, string Payload, string? Segment, T Item);

    private sealed record Scan(DateTimeOffset Start, DateTimeOffset End, long Count, long Last, string Fingerprint, string Source, RecordingCaptureSummary Capture);

    /// <summary>
    /// A non-null result marks the item as a capture marker; this triggers the extra JSON
    /// validation when rows are read.
    /// </summary>
    protected abstract RecordingCaptureEvent? CaptureOf(T item);

    protected abstract DateTimeOffset ReceivedAt(T item);

    /// <summary>Checks a marker (capture set) or an ordinary event; throws InvalidDataException.</summary>
    protected abstract void Check(T item);

    protected abstract ReplayEvent ToReplay(T item);

    public async Task<ReplayArchiveDescriptor> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(path, cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // An upper bound of long.MaxValue reads every row, so scan.Last becomes the highest rowid
        // present, which ReadAsync later uses as its bound.
        var scan = await ScanAsync(connection, transaction, long.MaxValue, cancellationToken);
        return new ReplayArchiveDescriptor(Path.GetFullPath(path), scan.Start, scan.End, scan.Count, scan.Last, true,
            $"Recorded {prefix} journal order. " + scan.Capture.QualityMessage)
        {
            Kind = kind,
            SourceRecordingId = scan.Source,
            SourceFingerprint = scan.Fingerprint,
            CaptureSummary = scan.Capture
        };
    }

    public async IAsyncEnumerable<ReplayEvent> ReadAsync(ReplayArchiveDescriptor archive, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(archive.Path, cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // The prefix is rescanned inside the same snapshot, so rows appended meanwhile are neither
        // verified nor replayed.
        var scan = await ScanAsync(connection, transaction, archive.LastSequence, cancellationToken);
        // Because && binds tighter than ||, a count mismatch alone throws, and the fingerprint is
        // compared only when the descriptor carries one.
        if (scan.Count != archive.EventCount || archive.SourceFingerprint is { } expected && expected != scan.Fingerprint)
            throw new InvalidDataException("The recorded journal prefix changed. Reopen the file before replaying it.");
        // Sequence numbers restart at 1 whatever the rowids are; rowids 3, 7 and 9 become 1, 2 and
        // 3.
        long sequence = 0;
        var available = DateTimeOffset.MinValue;
        await foreach (var row in ReadRowsAsync(connection, transaction, archive.LastSequence, cancellationToken))
        {
            // Journal order is replay order: an event journaled after another (a stamped marker
            // ahead of callbacks received earlier) is available no earlier than it.
            var item = ToReplay(row.Item);
            // Availability never goes backwards: received times 10:00, 09:59 and 10:01 are yielded
            // as 10:00, 10:00 and 10:01.
            available = item.AvailableAtUtc > available ? item.AvailableAtUtc : available;
            yield return item with { Sequence = ++sequence, SourceRecordingId = scan.Source, AvailableAtUtc = available };
        }
    }

    private async Task<Scan> ScanAsync(SqliteConnection connection, SqliteTransaction transaction, long upTo, CancellationToken token)
    {
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT version FROM " + prefix + "_info";
            // A missing info row gives null, which becomes 0 and is rejected by the version < 1
            // test.
            var version = Convert.ToInt64(await command.ExecuteScalarAsync(token) ?? 0L);
            if (version < 1 || version > maximumVersion) throw new InvalidDataException($"Unsupported {prefix} journal format.");
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The prefix goes into the initial hashed tag, so identical payloads under different
        // prefixes give different fingerprints.
        hash.AppendData(Encoding.UTF8.GetBytes("DorneRa-" + prefix + "-prefix-v1"));
        var replay = new BusinessCaptureReplay();
        DateTimeOffset? start = null, end = null;
        long count = 0, last = 0;
        string? source = null;
        await foreach (var row in ReadRowsAsync(connection, transaction, upTo, token))
        {
            replay.Observe(row.Sequence, CaptureOf(row.Item), row.Segment);
            // The first payload names the recording, so a copy or a longer prefix keeps its identity.
            source ??= prefix + "/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(row.Payload)))[..32].ToLowerInvariant();
            hash.AppendData(Encoding.UTF8.GetBytes(row.Payload));
            // The segment's hash is appended after each payload, so the fingerprint covers which
            // segment each row belongs to.
            hash.AppendData(BusinessCaptureReplay.SegmentHash(row.Segment));
            var received = ReceivedAt(row.Item);
            start = start is null || received < start ? received : start;
            end = end is null || received > end ? received : end;
            count++;
            last = row.Sequence;
        }
        // An empty prefix is rejected here. This is also what guarantees that start, end and
        // source are set below.
        if (count == 0) throw new InvalidDataException("This recording contains no events within the selected prefix.");
        return new Scan(start!.Value, end!.Value, count, last, Convert.ToHexString(hash.GetHashAndReset()), source!, replay.Summary);
    }

    private async IAsyncEnumerable<Row> ReadRowsAsync(SqliteConnection connection, SqliteTransaction transaction, long upTo, [EnumeratorCancellation] CancellationToken token)
    {
        // Files without the capture_segment column select NULL instead, so every row's segment
        // reads as null.
        var tracked = await BusinessCaptureReplay.HasColumnAsync(connection, transaction, prefix, token);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only upTo is a parameter; the prefix is concatenated into the table names.
        command.CommandText = "SELECT rowid, payload, " + (tracked ? "capture_segment" : "NULL") + " FROM " + prefix + "_events WHERE rowid <= $upTo ORDER BY rowid";
        command.Parameters.AddWithValue("$upTo", upTo);
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            token.ThrowIfCancellationRequested();
            var payload = reader.GetString(1);
            T item;
            try
            {
                using var document = JsonDocument.Parse(payload);
                item = document.Deserialize<T>() ?? throw new InvalidDataException($"Empty {prefix} journal event.");
                // Markers are also validated against the raw JSON element, not only the
                // deserialized item.
                if (CaptureOf(item) is not null) BusinessCaptureReplay.ValidateMarkerJson(document.RootElement);
            }
            catch (JsonException exception) { throw new InvalidDataException($"Unreadable {prefix} journal event.", exception); }
            Check(item);
            yield return new Row(reader.GetInt64(0), payload, reader.IsDBNull(2) ? null : reader.GetString(2), item);
        }
    }

    private static async Task<SqliteConnection> OpenAsync(string path, CancellationToken token)
    {
        // Pooling is off so that disposing the connection closes the file, and ReadOnly keeps the
        // journal from being modified.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        // If opening fails, the connection is disposed before rethrowing, because the caller never
        // receives it.
        try { await connection.OpenAsync(token); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }
}
