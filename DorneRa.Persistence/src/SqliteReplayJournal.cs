/*
 * Stores market replay events in per-day SQLite files and passes each committed event to live
 * subscribers. AppendAsync takes the single-writer semaphore, stamps each record with its
 * availability time and groups the records by day file. AppendDayAsync then writes each group in
 * one transaction, skips content the file already holds and publishes only the rows that
 * committed. SubscribeCommittedAsync registers subscribers under the same semaphore, and
 * CompleteCommittedStreams ends them all. The static CompactAsync rewrites one recording without
 * repeated identical bars, checks the result, and swaps it in while keeping a backup.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Globalization;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>SQLite market archive that promises every committed row to every subscriber.</summary>
public sealed partial class SqliteReplayJournal(string directory, bool trackCaptureLifecycle = false, TimeZoneInfo? archiveTimeZone = null) :
    IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    /// <summary>
    /// Compaction appends retained events in batches of this size to bound memory. All batches
    /// still go into one destination transaction, so the temporary file holds no events until that
    /// transaction commits.
    /// </summary>
    private const int RecoveryCommitSize = 50000;
    /// <summary>
    /// Scope key for SqliteSchemaMemo, so the schema-ensure step is remembered per day path under
    /// this journal's scope.
    /// </summary>
    private const string SchemaMemoScope = "replay-journal";
    /// <summary>
    /// Serialises appends and subscription registration. A new subscriber can therefore only join
    /// between batches, never while a batch is being committed or published.
    /// </summary>
    private readonly SemaphoreSlim _writer = new(1, 1);
    private readonly Dictionary<string, ReplayInstrument> _definitions = new(StringComparer.OrdinalIgnoreCase);
    private string _directory = directory;
    private bool _trackCaptureLifecycle = trackCaptureLifecycle;
    private readonly TimeZoneInfo _archiveTimeZone = archiveTimeZone ?? WorkspaceTimeZone.Resolve(null);
    private DateTimeOffset _lastAvailableUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Guards _subscriptions and _streamsCompleted. Adding, removing, publishing and completing all
    /// happen inside this lock.
    /// </summary>
    private readonly object _subscriptionsGate = new();
    private readonly HashSet<Subscription> _subscriptions = new();
    /// <summary>
    /// Once set, SubscribeCommittedAsync rejects new subscribers. No shown code clears it.
    /// </summary>
    private bool _streamsCompleted;
    /// <summary>
    /// Cached content of a day file, keyed by its path with ordinal comparison. KnownContentAsync
    /// keeps at most one path here at a time.
    /// </summary>
    private readonly Dictionary<string, JournalContent> _knownContent = new(StringComparer.Ordinal);
    /// <summary>
    /// Capture segment per day path, stored only after that day's transaction commits.
    /// </summary>
    private readonly Dictionary<string, CaptureSegment> _captureSegments = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, AppendAsync throws instead of writing.
    /// </summary>
    private bool _captureSealed;

    /// <summary>
    /// Every statement is idempotent. The version row is inserted only into an empty replay_info,
    /// capture_tracked defaults to 0, and the singleton CHECK allows at most one identity row.
    /// RequireFormatAsync later accepts the file only if the stored version equals
    /// ReplayBlockStore.FormatVersion.
    /// </summary>
    public static string CreateSchemaSql =>
        "CREATE TABLE IF NOT EXISTS replay_info (version INTEGER NOT NULL, capture_tracked INTEGER NOT NULL DEFAULT 0);\r\n" +
        "INSERT INTO replay_info(version) SELECT 6 WHERE NOT EXISTS (SELECT 1 FROM replay_info);\r\n" +
        "CREATE TABLE IF NOT EXISTS replay_identity (singleton INTEGER PRIMARY KEY CHECK(singleton=1), recording_id TEXT NOT NULL);" +
        ReplayBlockStore.SchemaSql;

    /// <summary>
    /// Reads every event through one read-only snapshot and writes the retained ones to a temporary
    /// file with fresh sequence numbers. It replaces the original only when at least one duplicate
    /// bar was removed and the original did not change during the rewrite.
    /// </summary>
    public static async Task<ReplayCompactionResult> CompactAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Replay recording was not found.", fullPath);
        // Size and write-time stamps of the file and its WAL, taken before reading. The same
        // stamps are compared again just before the swap.
        var before = FileStamp(fullPath) + "|" + FileStamp(fullPath + "-wal");
        // A GUID makes the temporary name unique per call, and it sits beside the original so the
        // later File.Move stays in the same directory.
        var temporaryPath = fullPath + ".compacting-" + Guid.NewGuid().ToString("N") + ".sqlite";
        long originalEvents = 0, retainedEvents = 0, removedDuplicates = 0, conflictingBars = 0;
        // Maps instrument plus bar time to the fingerprint of the first bar seen there. It grows
        // by one entry per distinct bar key.
        var barFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);

        // Only bars with a payload are considered. Example: two bars for the same instrument and
        // UTC tick with identical serialized InstrumentKey, IsContext and Bar give true for the
        // second. If the Bar differs, conflictingBars is incremented and both are kept. The first
        // fingerprint stays stored, so a later copy equal to the first is still removed. Kind is
        // not in the key or fingerprint, so a realtime and a historical copy of one bar match.
        static bool ShouldRemoveDuplicateBar(ReplayEvent item, IDictionary<string, string> fingerprints, ref long conflictingBars)
        {
            if (item.Kind is not (ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar) || item.Bar == null)
                return false;
            var eventKey = item.InstrumentKey + "\u001f" + item.Bar.TimestampUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            var fingerprint = JsonSerializer.Serialize(new { item.InstrumentKey, item.IsContext, item.Bar });
            if (!fingerprints.TryGetValue(eventKey, out var previous))
            {
                fingerprints[eventKey] = fingerprint;
                return false;
            }
            if (string.Equals(previous, fingerprint, StringComparison.Ordinal))
                return true;
            conflictingBars++;
            return false;
        }

        try
        {
            // Pooling is off, so disposing really closes the file handle before any file is moved.
            await using (var source = await OpenReadOnlyForCompactionAsync(fullPath, cancellationToken))
            await using (var snapshot = source.BeginTransaction(deferred: true))
            {
                // Throws InvalidDataException for an unsupported version. The capture_tracked flag
                // is carried over to the copy.
                var captureTracked = await RequireFormatAsync(source, snapshot, cancellationToken);
                var recordingId = await ReadRecordingIdAsync(source, snapshot, cancellationToken);
                await using (var destination = await OpenWritableForCompactionAsync(temporaryPath, cancellationToken))
                {
                    // The copy gets the same recording id and capture flag as the source.
                    await CreateSchemaAsync(destination, recordingId, captureTracked, cancellationToken);
                    await using var transaction = (SqliteTransaction)await destination.BeginTransactionAsync(cancellationToken);
                    var target = new ReplayBlockStore(destination, transaction);
                    var commit = new List<ReplayEvent>(RecoveryCommitSize);
                    // Reads the whole sequence range from 0 to long.MaxValue in stored order.
                    await foreach (var item in new ReplayBlockStore(source, snapshot).ReadAsync(0, long.MaxValue, cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        originalEvents++;
                        if (ShouldRemoveDuplicateBar(item, barFingerprints, ref conflictingBars))
                        {
                            removedDuplicates++;
                            continue;
                        }
                        retainedEvents++;
                        // Receipt order is insertion order. A rewrite receives a fresh total order.
                        commit.Add(item with { Sequence = retainedEvents });
                        // A full batch is flushed and the list is reused, so at most
                        // RecoveryCommitSize events are held in memory.
                        if (commit.Count == RecoveryCommitSize)
                        {
                            await target.AppendAsync(commit, cancellationToken);
                            commit.Clear();
                        }
                    }
                    // Flushes the last partial batch, which may be empty.
                    await target.AppendAsync(commit, cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                }
            }

            // Prove the temporary bytes are a valid, contiguous archive before any original file moves.
            if (removedDuplicates == 0)
            {
                // With nothing removed, the rewrite is discarded, the original stays as it was,
                // and the backup path in the result is empty.
                File.Delete(temporaryPath);
                return new ReplayCompactionResult(fullPath, string.Empty, originalEvents, retainedEvents, 0, conflictingBars);
            }

            // Reopens the copy through a fresh journal so the normal format check and prefix scan
            // run on it.
            var temporaryJournal = new SqliteReplayJournal(Path.GetDirectoryName(temporaryPath)!);
            var temporaryDescriptor = await temporaryJournal.InspectAsync(temporaryPath, cancellationToken);
            if (temporaryDescriptor.EventCount != retainedEvents)
                throw new InvalidDataException("Compacted replay event count does not match the written prefix.");
            // The size and write-time stamps of the file and its WAL taken before copying must
            // still match; any append during the rewrite aborts before the swap so those events are not lost.
            if (FileStamp(fullPath) + "|" + FileStamp(fullPath + "-wal") != before)
                throw new IOException("Replay recording changed while it was being compacted. The original was left untouched.");

            // Chosen before any move so the original and its WAL and SHM land under one backup
            // base name.
            var backupPath = NextBackupPath(fullPath);
            var movedCompanions = new List<(string Original, string Backup)>();
            // The original moves first and its -wal and -shm companions follow, so SQLite cannot
            // pair a leftover WAL with the new file by name.
            File.Move(fullPath, backupPath);
            try
            {
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var companion = fullPath + suffix;
                    if (!File.Exists(companion)) continue;
                    var companionBackup = backupPath + suffix;
                    File.Move(companion, companionBackup);
                    movedCompanions.Add((companion, companionBackup));
                }
                // The new file takes the original name only after every old file has been moved
                // out of the way.
                File.Move(temporaryPath, fullPath);
            }
            catch
            {
                // Rollback removes anything now at the original path, restores the backup and any
                // moved companions, then rethrows.
                if (File.Exists(fullPath)) File.Delete(fullPath);
                if (File.Exists(backupPath)) File.Move(backupPath, fullPath);
                foreach (var (original, backup) in movedCompanions)
                    if (File.Exists(backup)) File.Move(backup, original);
                throw;
            }
            return new ReplayCompactionResult(fullPath, backupPath, originalEvents, retainedEvents, removedDuplicates, conflictingBars);
        }
        finally
        {
            // Deletes a leftover temporary file on every exit path. Delete errors are swallowed so
            // the original exception is the one that surfaces.
            if (File.Exists(temporaryPath)) { try { File.Delete(temporaryPath); } catch { } }
        }
    }

    /// <summary>
    /// Returns null when the identity table has no row.
    /// </summary>
    private static async Task<string?> ReadRecordingIdAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT recording_id FROM replay_identity WHERE singleton=1";
        return (string?)await command.ExecuteScalarAsync(token);
    }

    /// <summary>
    /// Enables WAL, runs the idempotent schema and overwrites capture_tracked. The identity row is
    /// written only for a non-blank id, so a blank source id leaves the copy without one.
    /// </summary>
    private static async Task CreateSchemaAsync(SqliteConnection connection, string? recordingId, bool captureTracked, CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;" + CreateSchemaSql + "UPDATE replay_info SET capture_tracked=$tracked;";
        command.Parameters.AddWithValue("$tracked", captureTracked ? 1 : 0);
        await command.ExecuteNonQueryAsync(token);
        if (string.IsNullOrWhiteSpace(recordingId))
            return;
        using var identity = connection.CreateCommand();
        identity.CommandText = "INSERT INTO replay_identity(singleton, recording_id) VALUES(1,$id);";
        identity.Parameters.AddWithValue("$id", recordingId);
        await identity.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Pooling is off so the handle is released on dispose. The connection is disposed if opening
    /// fails, so no handle leaks.
    /// </summary>
    private static async Task<SqliteConnection> OpenReadOnlyForCompactionAsync(string path, CancellationToken token)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        try
        {
            await connection.OpenAsync(token);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Same as the read-only opener, but ReadWriteCreate creates the temporary file when it is
    /// missing.
    /// </summary>
    private static async Task<SqliteConnection> OpenWritableForCompactionAsync(string path, CancellationToken token)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        try
        {
            await connection.OpenAsync(token);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Uses path.bak when neither it nor its -wal or -shm exists. Otherwise it appends a UTC
    /// timestamp to the second, in yyyyMMdd-HHmmss form.
    /// </summary>
    private static string NextBackupPath(string path)
    {
        var candidate = path + ".bak";
        if (!File.Exists(candidate) && !File.Exists(candidate + "-wal") && !File.Exists(candidate + "-shm"))
            return candidate;
        return path + ".bak-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns length and UTC write ticks as "length:ticks", or "missing".
    /// </summary>
    private static string FileStamp(string path)
    {
        var info = new FileInfo(path);
        // An empty file holds no data, as a missing one: the read-only copy pass leaves an empty
        // WAL behind.
        if (!info.Exists || info.Length == 0)
            return "missing";
        return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// Capacity must be between 1 and 100000. Waiting on _writer means the subscriber starts
    /// between two append batches.
    /// </summary>
    public async Task<ICommittedMarketSubscription> SubscribeCommittedAsync(int capacity = 10000, CancellationToken token = default)
    {
        if (capacity < 1 || capacity > 100000)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        await _writer.WaitAsync(token);
        try
        {
            var subscription = new Subscription(this, capacity);
            lock (_subscriptionsGate)
            {
                if (_streamsCompleted)
                    throw new InvalidOperationException("The committed market producer has stopped.");
                _subscriptions.Add(subscription);
            }
            return subscription;
        }
        finally
        {
            _writer.Release();
        }
    }

    /// <summary>
    /// Does not take _writer. It marks streams as finished, completes each subscriber or fails it
    /// with the given exception, and empties the set under the lock.
    /// </summary>
    internal void CompleteCommittedStreams(Exception? failure)
    {
        lock (_subscriptionsGate)
        {
            _streamsCompleted = true;
            foreach (var subscription in _subscriptions)
            {
                if (failure == null)
                    subscription.Complete();
                else
                    subscription.Fail(failure);
            }
            _subscriptions.Clear();
        }
    }

    /// <summary>
    /// On a cache miss it loads every kind listed in JournalContent.Kinds from the store. It then
    /// clears the cache, so switching to another day file drops the previous day's content.
    /// </summary>
    private async Task<JournalContent> KnownContentAsync(string path, ReplayBlockStore store, CancellationToken cancellationToken)
    {
        if (_knownContent.TryGetValue(path, out var known))
            return known;
        known = new JournalContent();
        foreach (var kind in JournalContent.Kinds)
        {
            await foreach (var item in store.ReadKindAsync(kind, null, null, null, cancellationToken))
                known.Add(item);
        }
        _knownContent.Clear();
        _knownContent[path] = known;
        return known;
    }

    /// <summary>
    /// True only for non-context quotes, bars and trade prints whose instrument matches, ignoring
    /// case.
    /// </summary>
    private static bool IsReplaceableLiveEvent(ReplayEvent item, string instrumentKey)
        => item.InstrumentKey.Equals(instrumentKey, StringComparison.OrdinalIgnoreCase) && !item.IsContext &&
           item.Kind is ReplayEventKind.Quote or ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar or ReplayEventKind.TradePrint;

    /// <summary>
    /// Bars become available 5 seconds after their market time, and every other kind at its market
    /// time. Example: a bar stamped 14:30:00 yields 14:30:05 UTC.
    /// </summary>
    private static DateTimeOffset RecoveryAvailability(ReplayEvent item)
    {
        var timestamp = MarketTimestamp(item);
        if (item.Kind is not (ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar))
            return timestamp.ToUniversalTime();
        return timestamp.AddSeconds(5).ToUniversalTime();
    }

    /// <summary>
    /// Takes the first timestamp present among bar, historical bar, quote, trade and depth, falling
    /// back to the availability time.
    /// </summary>
    private static DateTimeOffset MarketTimestamp(ReplayEvent item)
        => item.Bar?.TimestampUtc
           ?? item.HistoricalBar?.TimestampUtc
           ?? item.Quote?.TimestampUtc
           ?? item.Trade?.TimestampUtc
           ?? item.Depth?.TimestampUtc
           ?? item.AvailableAtUtc;

    /// <summary>
    /// Capture events ignore their availability time: Started sorts at MinValue, and any other
    /// phase or a null Capture at MaxValue, which brackets the market data.
    /// </summary>
    private static DateTimeOffset ReplayOrderingTime((ReplayEvent Item, DateTimeOffset AvailableUtc, long Order) entry)
    {
        if (entry.Item.Kind != ReplayEventKind.Capture)
            return entry.AvailableUtc;
        return entry.Item.Capture?.Phase == RecordingCapturePhase.Started
            ? DateTimeOffset.MinValue
            : DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// Tie-break rank for equal ordering times. Unlisted kinds rank last at 6.
    /// </summary>
    private static int ReplayKindRank(ReplayEventKind kind) => kind switch
    {
        ReplayEventKind.Instrument => 0,
        ReplayEventKind.Capture => 1,
        ReplayEventKind.Quote => 2,
        ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar => 3,
        ReplayEventKind.TradePrint => 4,
        ReplayEventKind.MarketDepth => 5,
        _ => 6
    };

    /// <summary>
    /// Payload-based key for deduplication. Historical bars are serialised as RealtimeBar, so one
    /// bar recorded both ways gets the same key. Other kinds fall back to kind, instrument and
    /// sequence, which differ per row.
    /// </summary>
    private static string RecoveryEventKey(ReplayEvent item) => item.Kind switch
    {
        ReplayEventKind.Quote => JsonSerializer.Serialize(new { item.Kind, item.InstrumentKey, item.IsContext, item.Quote }),
        ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar =>
            JsonSerializer.Serialize(new { Kind = ReplayEventKind.RealtimeBar, item.InstrumentKey, item.IsContext, item.Bar }),
        ReplayEventKind.TradePrint => JsonSerializer.Serialize(new { item.Kind, item.InstrumentKey, item.IsContext, item.Trade }),
        ReplayEventKind.MarketDepth => JsonSerializer.Serialize(new { item.Kind, item.InstrumentKey, item.IsContext, item.Depth }),
        _ => $"{item.Kind}:{item.InstrumentKey}:{item.Sequence}"
    };

    /// <summary>
    /// False for a day file whose recording tables another connection has not committed yet; the
    /// day archive's readers skip it as they skip a missing day.
    /// </summary>
    internal static async Task<bool> HasFormatAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='replay_info'";
        // COUNT(*) returns a long, and the null guard treats a missing result as zero.
        return (long)(await command.ExecuteScalarAsync(token) ?? 0L) != 0;
    }

    /// <summary>
    /// Reads the first replay_info row. A missing row, a version mismatch or a SqliteException such
    /// as a missing table all become InvalidDataException. It returns whether capture_tracked is
    /// non-zero.
    /// </summary>
    internal static async Task<bool> RequireFormatAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT version, capture_tracked FROM replay_info";
        try
        {
            await using var reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token) || reader.GetInt32(0) != MarketStore.ReplayBlockStore.FormatVersion)
                throw new InvalidDataException("Unsupported market recording format.");
            return reader.GetInt64(1) != 0;
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException("Unsupported market recording format.", exception);
        }
    }

    public Task<ReplayArchiveDescriptor> InspectAsync(string path, CancellationToken cancellationToken = default)
        => InspectCoreAsync(path, null, cancellationToken);

    /// <summary>
    /// Passes its arguments on in the order InspectCoverageAsync takes them.
    /// </summary>
    public async Task<(ReplayArchiveDescriptor Descriptor, ReplayCoverageReport Coverage)> InspectWithCoverageAsync(
        string path, IReadOnlyList<ReplayInstrument> definitions, CancellationToken token,
        long? lastSequence = null, Action<IReadOnlyList<Application.Services.ReplayCoverageAnalyzer.InstrumentProgress>>? progress = null)
    {
        return await InspectCoverageAsync(path, definitions, progress, token, lastSequence);
    }

    /// <summary>
    /// lastSequence can only shorten the scan. Example: if the stored maximum is 120, a request for
    /// 100 scans up to 100, while a request for 150 throws because the prefix was truncated.
    /// </summary>
    private async Task<ReplayArchiveDescriptor> InspectCoreAsync(
        string path, Action<ReplayEvent>? observe, CancellationToken cancellationToken, long? lastSequence = null)
    {
        await using var connection = await OpenReadOnlyAsync(path, cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: true);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        await RequireFormatAsync(connection, transaction, cancellationToken);
        var last = await new ReplayBlockStore(connection, transaction).MaxSequenceAsync(cancellationToken);
        if (lastSequence.HasValue)
        {
            if (lastSequence.Value > last) throw new InvalidDataException("Recording prefix was truncated.");
            last = lastSequence.Value;
        }
        var scan = await ScanPrefixAsync(connection, transaction, last, cancellationToken, observe);
        return new ReplayArchiveDescriptor(Path.GetFullPath(path), scan.Start, scan.End, scan.Count, last, true,
            "Recorded reception order. Quote components use their recorded times when present; older quotes only prove aggregate freshness. Fills are simulated; coverage depends on recorded subscriptions. " + scan.Capture.QualityMessage)
        {
            SourceFingerprint = scan.Fingerprint,
            MergeIdentity = scan.Identity,
            CaptureSummary = scan.Capture,
            MarketDates = scan.MarketDates
        };
    }

    /// <summary>
    /// Public reads ask ReadCoreAsync to verify the recorded prefix.
    /// </summary>
    public IAsyncEnumerable<ReplayEvent> ReadAsync(ReplayArchiveDescriptor archive, CancellationToken cancellationToken = default)
        => ReadCoreAsync(archive, cancellationToken, verifyPrefix: true);

    /// <summary>
    /// Preview reads skip the prefix verification.
    /// </summary>
    internal IAsyncEnumerable<ReplayEvent> ReadPreviewAsync(ReplayArchiveDescriptor archive, CancellationToken token)
        => ReadCoreAsync(archive, token, verifyPrefix: false);

    /// <summary>
    /// Live writer. Each record gets its availability time (never earlier than the last one), then
    /// the batch is committed to the day file of that time, one transaction per file, and only the
    /// committed events are handed to the subscribers. Definitions and context rows already in the
    /// day file are not journaled twice.
    /// </summary>
    internal async Task AppendAsync(IReadOnlyList<MarketDataArchiveRecord> records, CancellationToken token)
    {
        // An empty batch returns without taking the writer.
        if (records.Count == 0) return;
        await _writer.WaitAsync(token);
        try
        {
            // Checked under the writer, so no batch can start after sealing completes.
            if (_captureSealed) throw new InvalidOperationException("The market capture was sealed.");
            var stamped = records.Select(StampAvailableTime).ToArray();
            // Records on either side of local midnight go to two files with separate transactions.
            // An earlier day stays committed even if a later day fails.
            foreach (var day in stamped.GroupBy(item => DayFilePath(item.AvailableAtUtc), StringComparer.Ordinal))
                await AppendDayAsync(day.Key, day.ToArray(), token);
        }
        finally
        {
            _writer.Release();
        }
    }

    /// <summary>The day file of an availability time: its date in the archive time zone.</summary>
    private string DayFilePath(DateTimeOffset availableUtc)
        => Path.Combine(_directory, $"{TimeZoneInfo.ConvertTime(availableUtc, _archiveTimeZone):yyyy-MM-dd}.sqlite");

    private async Task AppendDayAsync(string path, IReadOnlyList<ReplayEvent> events, CancellationToken token)
    {
        // Creates the directory and day file before opening. The schema is observed before the
        // connection opens, and EnsureDayFileAsync is skipped only when the memo reports this path
        // as ensured for that observation.
        Directory.CreateDirectory(_directory);
        await CreateDayFileAsync(path, token);
        var observed = SqliteSchemaMemo.Observe(path);
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        using (var pragma = connection.CreateCommand())
        {
            // Waits up to 5 seconds for a lock and uses WAL with NORMAL sync.
            pragma.CommandText = "PRAGMA busy_timeout=5000; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            await pragma.ExecuteNonQueryAsync(token);
        }
        if (!SqliteSchemaMemo.IsEnsured(SchemaMemoScope, path, observed))
        {
            await EnsureDayFileAsync(connection, token);
            SqliteSchemaMemo.MarkEnsured(SchemaMemoScope, path);
        }
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token);
        // Checks the format inside the write transaction, so a file with the wrong version is
        // never appended to.
        await RequireFormatAsync(connection, transaction, token);
        var store = new ReplayBlockStore(connection, transaction);
        var known = await KnownContentAsync(path, store, token);
        bool publish;
        // Decided once per batch. With no subscribers, nothing is gathered for publishing.
        lock (_subscriptionsGate) publish = _subscriptions.Count > 0;
        // New rows continue numbering after the highest stored sequence.
        var pending = new PendingCommit(await store.MaxSequenceAsync(token) + 1);
        var committed = new List<ReplayEvent>();
        // The segment is opened with the first event's availability time and may add its own
        // events to committed.
        var segment = await BeginCaptureSegmentAsync(path, connection, transaction, pending, events[0].AvailableAtUtc, publish, committed, token);
        foreach (var item in events)
        {
            // Rows already in the file are skipped. The cache only gains rows after commit, so a
            // failed transaction leaves it unchanged.
            if (known.Contains(item)) continue;
            if (pending.Stage(item, publish) is { } published) committed.Add(published);
        }
        await store.AppendAsync(pending.Events, token);
        await transaction.CommitAsync(token);
        // Only committed rows reach the caches and the subscribers.
        foreach (var item in pending.Events) known.Add(item);
        // The segment is stored only once its rows are durable.
        if (segment is not null) _captureSegments[path] = segment;
        if (committed.Count == 0) return;
        lock (_subscriptionsGate)
        {
            // Iterates over a copy so a subscriber can be removed during the loop. The first
            // failed Publish drops that subscriber and skips the rest of the batch for it.
            foreach (var subscription in _subscriptions.ToArray())
                foreach (var item in committed)
                    if (!subscription.Publish(new CommittedMarketEvent(Path.GetFullPath(path), item)))
                    {
                        _subscriptions.Remove(subscription);
                        break;
                    }
        }
    }
}
