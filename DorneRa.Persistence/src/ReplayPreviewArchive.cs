/*
 * Builds a fast descriptor for a recording that may still be written, reading only the first and
 * last events inside one read-only deferred transaction and marking the result with a fixed
 * preview fingerprint. Files without a replay_info table are handed to the strict V4 archive
 * instead. ReadAsync then uses that fingerprint to send preview descriptors to the journal's
 * preview reader and all others to the strict reader.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>Typed, read-only, content-free gateway to a live or unverified incremental recording.
/// No SQLite use-rights downgrade or full PRAGMA: the current v6+ shape and the latest event are enough for prompt presentation.</summary>
public sealed class ReplayPreviewArchive : IReplayArchive
{
    public const string Preview = "unverified-interactive-preview";
    /// <summary>
    /// Preview descriptors carry this marker instead of a 64-character hash, so the inspection
    /// cache never loads or saves them.
    /// </summary>
    public static bool IsPreview(ReplayArchiveDescriptor descriptor) => descriptor.SourceFingerprint == Preview;
    public async Task<ReplayArchiveDescriptor> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        // Pooling is disabled so disposing the connection in the finally block actually releases
        // the file.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        try
        {
            // Both event reads and the identity query run in this one transaction, so first, last
            // and identity come from the same snapshot.
            await connection.OpenAsync(cancellationToken); using var transaction = connection.BeginTransaction(deferred: true);
            using var schema = connection.CreateCommand(); schema.Transaction = transaction;
            schema.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('replay_info','cloud_history_info','replay_identity')";
            var tables = new HashSet<string>();
            await using (var reader = await schema.ExecuteReaderAsync(cancellationToken)) while (await reader.ReadAsync(cancellationToken)) tables.Add(reader.GetString(0));
            // The strict path runs before the finally block disposes this connection.
            if (!tables.Contains("replay_info")) return await _strict.InspectAsync(path, cancellationToken);
            await SqliteReplayJournal.RequireFormatAsync(connection, transaction, cancellationToken);
            var store = new MarketStore.ReplayBlockStore(connection, transaction);
            // Sequence 1 and the latest event must both exist; a recording with no events throws
            // instead of producing a descriptor.
            var firstEvent = await store.AtAsync(1, cancellationToken) ?? throw new InvalidDataException("Empty recording.");
            var lastEvent = await store.LastAsync(cancellationToken) ?? throw new InvalidDataException("Empty recording.");
            var first = firstEvent.AvailableAtUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // Timestamps are converted to UTC and written as round-trip "O" text, then parsed back
            // into the descriptor's DateTimeOffset values.
            long last = lastEvent.Sequence; var end = lastEvent.AvailableAtUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            string? identity = null;
            if (tables.Contains("replay_identity"))
            {
                schema.CommandText = "SELECT recording_id FROM replay_identity WHERE singleton=1";
                // The recording id must be 32 hex digits in "N" form and not all zeros; a missing
                // row or another format throws.
                if (!Guid.TryParseExact(await schema.ExecuteScalarAsync(cancellationToken) as string, "N", out var recording) || recording == Guid.Empty)
                    throw new InvalidDataException("Invalid persistent recording identity.");
                identity = "market/" + recording.ToString("N");
            }
            // The cloud_history_info table marks a cloud-history recording; its absence selects the
            // market-history kind.
            bool cloudHistory = tables.Contains("cloud_history_info");
            // The last sequence fills both sequence arguments, and the descriptor carries the
            // merge identity only when replay_identity exists.
            return new(Path.GetFullPath(path), DateTimeOffset.Parse(first, System.Globalization.CultureInfo.InvariantCulture), DateTimeOffset.Parse(end, System.Globalization.CultureInfo.InvariantCulture),
                last, last, !cloudHistory, "Interactive preview · integrity and data coverage are being checked in the background. Backtests and repairs require the verified recording.")
                { SourceFingerprint = Preview, MergeIdentity = identity, Kind = cloudHistory ? ReplayRecordingKind.CloudMarket : ReplayRecordingKind.Market };
        }
        finally { await connection.DisposeAsync(); }
    }
    private readonly V4ReplayArchive _strict = new();
    private readonly SqliteReplayJournal _journal = new("", false);
    /// <summary>
    /// Routing depends only on the fingerprint marker, so descriptors from InspectAsync's strict
    /// path go to the strict reader.
    /// </summary>
    public IAsyncEnumerable<ReplayEvent> ReadAsync(ReplayArchiveDescriptor archive, CancellationToken cancellationToken = default)
        => IsPreview(archive) ? _journal.ReadPreviewAsync(archive, cancellationToken) : _strict.ReadAsync(archive, cancellationToken);
}
