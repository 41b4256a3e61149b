/*
 * Validates a journal's committed event prefix and reduces it to a time span, event count, SHA-256
 * fingerprint, recording identity, capture summary and sorted market dates. It also creates day
 * files with their schema and a singleton identity row, and opens read-only connections to inspect
 * captured history. PendingCommit numbers staged events in order. Subscription hands committed
 * events to an observer through a bounded channel and fails it rather than dropping events.
 * ScanPrefixAsync needs a transaction on the connection so that both of its passes over the blocks
 * read the same data.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace DorneRa.Persistence;

public sealed partial class SqliteReplayJournal : IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    /// <summary>
    /// Reads the blocks in one pass and rejects gaps, unknown kinds and an empty prefix. The
    /// fingerprint starts with a fixed label. For each event it then adds the 8-byte little-endian
    /// sequence, the length-prefixed UTF-8 round-trip timestamp and the length-prefixed JSON of the
    /// event.
    /// </summary>
    private static async Task<(DateTimeOffset Start, DateTimeOffset End, long Count, string Fingerprint, string Identity, RecordingCaptureSummary Capture, IReadOnlyList<DateOnly> MarketDates)> ScanPrefixAsync(
        SqliteConnection connection, SqliteTransaction transaction, long last, CancellationToken token, Action<ReplayEvent>? observe = null)
    {
        // The returned flag decides whether capture events feed the tracker or each event counts
        // as untracked.
        bool captureTracked = await RequireFormatAsync(connection, transaction, token);
        var identity = await TryReadIdentityAsync(connection, transaction, token);
        var store = new ReplayBlockStore(connection, transaction);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Changing this label changes every fingerprint, so stored fingerprints would no longer
        // match.
        hash.AppendData("DorneRa-market-prefix-v2"u8.ToArray());
        // One reusable 8-byte buffer serves both the sequence and the length prefixes.
        var number = new byte[8];
        DateTimeOffset? start = null;
        DateTimeOffset? end = null;
        long count = 0;
        var capture = new RecordingCaptureTracker();
        var marketDates = new HashSet<DateOnly>();
        var definitions = new Dictionary<string, ResolvedInstrument>(StringComparer.OrdinalIgnoreCase);
        var seenBarKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reindexDates = false;
        await foreach (var item in store.ReadAsync(0, last, token))
        {
            token.ThrowIfCancellationRequested();
            var available = item.AvailableAtUtc;
            // Start and end are the minimum and maximum available times, so the code does not rely
            // on blocks arriving in time order.
            start = start is null || available < start.Value ? available : start;
            end = end is null || available > end.Value ? available : end;
            BinaryPrimitives.WriteInt64LittleEndian(number, item.Sequence);
            // Each field carries a length prefix, so the bytes of adjacent fields cannot shift
            // between them and still give the same hash.
            hash.AppendData(number); Append(Encoding.UTF8.GetBytes(available.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
            Append(JsonSerializer.SerializeToUtf8Bytes(item));
            count++;
            // Sequences must be 1, 2, 3 and onward. For example, blocks 1 and 3 throw at the
            // second event, because count is 2 there.
            if (item.Sequence != count) throw new InvalidDataException("The recording prefix has missing source sequences.");
            // The observer sees the event before its kind is checked, so it can receive an event
            // that then fails validation.
            observe?.Invoke(item);
            if (!Enum.IsDefined(item.Kind)) throw new InvalidDataException("Unknown recording event type.");
            if (captureTracked) capture.Observe(item);
            else capture.ObserveUntrackedEvent(false);
            if (item.Definition is not null)
            {
                var stableKey = item.Definition.Instrument.StableKey;
                // A definition that arrives after bars for the same key means those bars were
                // dated with an older definition, or with none.
                if (seenBarKeys.Contains(stableKey))
                {
                    reindexDates = true; // A contract revision can revise its market date.
                }
                // The latest definition for a key wins, and keys compare case-insensitively.
                definitions[stableKey] = item.Definition.Instrument;
            }
            if (MarketBarTimestamp(item) is not null) seenBarKeys.Add(MarketBarKey(item));
            AddMarketDate(item, definitions, marketDates);
        }
        // This guard is what makes the null-forgiving reads of start and end below valid.
        if (count == 0) throw new InvalidDataException("This recording contains no events within the selected prefix.");
        if (reindexDates)
        {
            marketDates.Clear();
            // The second pass dates every bar against the final definitions. Dates from the first
            // pass are thrown away.
            await foreach (var item in store.ReadAsync(0, last, token)) AddMarketDate(item, definitions, marketDates);
        }
        // Dates are sorted ascending, and the hash is returned as uppercase hex.
        return (start!.Value, end!.Value, count, Convert.ToHexString(hash.GetHashAndReset()), identity, capture.Summary, [.. marketDates.Order()]);

        void Append(ReadOnlySpan<byte> bytes)
        {
            BinaryPrimitives.WriteInt64LittleEndian(number, bytes.Length);
            hash.AppendData(number);
            hash.AppendData(bytes);
        }
    }
    /// <summary>
    /// A bar whose key has a definition gets the trading-session date from the resolver. Any other
    /// bar gets its UTC calendar date. Events that are not bars add nothing.
    /// </summary>
    private static void AddMarketDate(ReplayEvent item, IReadOnlyDictionary<string, ResolvedInstrument> definitions, ISet<DateOnly> marketDates)
    {
        if (MarketBarTimestamp(item) is not DateTimeOffset timestamp) return;
        if (definitions.TryGetValue(MarketBarKey(item), out var instrument))
        {
            marketDates.Add(MarketSessionResolver.ResolveTradingSessionDate(instrument, timestamp));
        }
        else marketDates.Add(DateOnly.FromDateTime(timestamp.UtcDateTime));
    }

    /// <summary>
    /// Context events never count. Quotes and trade prints use their bar timestamp, which is null
    /// when they carry no bar. Historical bars count only at the five-second size.
    /// </summary>
    private static DateTimeOffset? MarketBarTimestamp(ReplayEvent item)
    {
        if (item.IsContext) return null;
        return item.Kind switch
        {
            ReplayEventKind.Quote or ReplayEventKind.TradePrint => item.Bar?.TimestampUtc,
            ReplayEventKind.HistoricalBar when item.HistoricalBar is { } h && IsFiveSecondBar(h.BarSize) => h.TimestampUtc,
            _ => null
        };
    }

    /// <summary>
    /// Prefers the event's own key, then the bar's key, then the historical bar's key, and falls
    /// back to an empty string.
    /// </summary>
    private static string MarketBarKey(ReplayEvent item) => string.IsNullOrWhiteSpace(item.InstrumentKey) ? item.Bar?.InstrumentKey ?? item.HistoricalBar?.InstrumentKey ?? string.Empty : item.InstrumentKey;
    /// <summary>
    /// "5 secs", "5.0 sec" and "5 seconds" match. "5 mins", "10 secs" and a single word do not.
    /// </summary>
    private static bool IsFiveSecondBar(string barSize)
    {
        var parts = barSize.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[0] is "5" or "5.0" && parts[1].StartsWith("sec", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Creates a missing day file with its schema under a temporary name and moves it into place,
    /// so that no reader of the folder ever opens a day file without its tables.
    /// </summary>
    internal static async Task CreateDayFileAsync(string path, CancellationToken token)
    {
        // The early return only skips the work. A creator racing this one is handled by the catch
        // around the move.
        if (File.Exists(path)) return;
        var temporary = path + ".creating-" + Guid.NewGuid().ToString("N");
        // Without pooling, disposing the connection closes the file so it can be moved.
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temporary, Pooling = false }.ToString()))
        {
            await connection.OpenAsync(token);
            await EnsureDayFileAsync(connection, token);
        }
        // If the move fails because another creator already placed the file, the temporary copy is
        // deleted. Other IO errors propagate and leave the temporary file behind.
        try { File.Move(temporary, path); }
        catch (IOException) when (File.Exists(path)) { File.Delete(temporary); }
    }
    /// <summary>
    /// Creates the schema and commits it first, checks the format, then adds the identity in a
    /// second transaction.
    /// </summary>
    internal static async Task EnsureDayFileAsync(SqliteConnection connection, CancellationToken token)
    {
        // One transaction, so a reader of the day file sees either no recording tables or all of
        // them with their format row.
        await using (var created = (SqliteTransaction)await connection.BeginTransactionAsync(token))
        using (var schema = connection.CreateCommand())
        {
            schema.Transaction = created;
            schema.CommandText = CreateSchemaSql;
            await schema.ExecuteNonQueryAsync(token);
            await created.CommitAsync(token);
        }
        await RequireFormatAsync(connection, null, token);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token);
        await EnsureIdentityAsync(connection, transaction, token);
        await transaction.CommitAsync(token);
    }
    private static async Task EnsureIdentityAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken token)
    {
        // Inserts the row only when there is no identity and no commits. A file that has commits
        // but no identity keeps none, and the re-read below then throws.
        const string sql = """
INSERT INTO replay_identity(
    singleton,recording_id)
SELECT 1,$id
WHERE NOT EXISTS (SELECT 1 FROM replay_identity) AND NOT EXISTS (SELECT 1 FROM replay_commits)
""";
        await using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = sql;
        // A new random id is generated on every call but is stored only if the insert happens.
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        try { await command.ExecuteNonQueryAsync(token); }
        catch (SqliteException exception) { throw new InvalidDataException("Missing or invalid persistent market recording identity.", exception); }
        // Re-reading checks that exactly one valid identity row exists, whether it was just
        // inserted or was already there.
        await ReadIdentityAsync(connection, transaction, token);
    }
    private static async Task<string?> TryReadIdentityAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken token)
    {
        await using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='cloud_history_info'";
        // A file that has a cloud_history_info table yields a null identity. Any other file must
        // hold a valid one.
        return (long)(await command.ExecuteScalarAsync(token) ?? 0L) != 0 ? null : await ReadIdentityAsync(connection, transaction, token);
    }
    private static async Task<string> ReadIdentityAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken token)
    {
        Guid id = default;
        try
        {
            await using var command = connection.CreateCommand(); command.Transaction = transaction;
            command.CommandText = "SELECT singleton,recording_id FROM replay_identity";
            await using var reader = await command.ExecuteReaderAsync(token);
            // The identity is invalid if there is no row, the singleton is not 1, the id is null,
            // not 32-digit "N" hex or the empty GUID, or a second row follows.
            var invalid = !await reader.ReadAsync(token) || reader.GetInt64(0) != 1 || reader.IsDBNull(1) ||
                !Guid.TryParseExact(reader.GetString(1), "N", out id) || id == Guid.Empty ||
                await reader.ReadAsync(token);
            if (invalid) throw new InvalidDataException("Invalid persistent market recording identity.");
            // The result is "market/" followed by 32 lowercase hex digits.
            return "market/" + id.ToString("N");
        }
        catch (SqliteException exception) { throw new InvalidDataException("Missing or invalid persistent market recording identity.", exception); }
    }
    private static async Task<SqliteConnection> OpenReadOnlyAsync(string path, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        // If opening fails, the connection is disposed before the exception is rethrown, so the
        // caller never owns a half-open connection.
        try { await connection.OpenAsync(cancellationToken); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }
    private async Task<ReplayArchiveDescriptor> InspectHistoryPartAsync(CommittedMarketHistoryPart part, CancellationToken token)
    {
        await using var connection = await OpenReadOnlyAsync(part.RecordingPath, token);
        // The deferred transaction makes the scan's two possible passes read one consistent
        // snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var scan = await ScanPrefixAsync(connection, transaction, part.LastSequence, token);
        // The part records its expected count, and a shorter prefix means events were lost.
        if (scan.Count != part.EventCount) throw new InvalidDataException("The captured market history was truncated.");
        return new ReplayArchiveDescriptor(part.RecordingPath, scan.Start, scan.End, scan.Count, part.LastSequence, true,
            "Complete captured history followed by this writer's future commits. " + scan.Capture.QualityMessage)
        { SourceFingerprint = scan.Fingerprint, MergeIdentity = scan.Identity, CaptureSummary = scan.Capture };
    }
    internal bool TracksCaptureLifecycle => _trackCaptureLifecycle;
    /// <summary>
    /// Assigns consecutive sequence numbers starting at the given value and keeps every staged
    /// event.
    /// </summary>
    internal sealed class PendingCommit(long nextSequence)
    {
        public List<ReplayEvent> Events { get; } = [];
        public long NextSequence { get; private set; } = nextSequence;

        public ReplayEvent? Stage(ReplayEvent item, bool publish)
        {
            // Every staged event receives its sequence number here.
            var committed = item with { Sequence = NextSequence++ };
            var payload = JsonSerializer.SerializeToUtf8Bytes(committed);
            // NextSequence has already advanced when this throws.
            if (payload.Length > 4_000_000) throw new InvalidDataException("Recording event exceeds the supported size.");
            Events.Add(committed);
            // Definition events are always returned. Other events are returned only when publish
            // is set.
            if (!publish && item.Definition is null) return null;
            // The returned event is a fresh copy from the serialized bytes, a separate instance
            // from the one kept in Events.
            return JsonSerializer.Deserialize<ReplayEvent>(payload)!;
        }
    }
    private async Task<CaptureSegment?> BeginCaptureSegmentAsync(
        string path, SqliteConnection connection, SqliteTransaction transaction, PendingCommit pending,
        DateTimeOffset available, bool publish, List<ReplayEvent> committed, CancellationToken token)
    {
        // Returns null when tracking is off or a segment already exists for this path. In those
        // cases no Started event is staged.
        if (!_trackCaptureLifecycle) return null;
        var identity = await ReadIdentityAsync(connection, transaction, token);
        if (_captureSegments.TryGetValue(path, out var existing))
        {
            // A stored segment whose identity differs from the file's current identity means the
            // file at this path changed.
            if (existing.RecordingIdentity != identity) throw new InvalidDataException("The active recording file was replaced.");
            return null;
        }
        await using (var versionCommand = connection.CreateCommand())
        {
            versionCommand.Transaction = transaction;
            // The flag is set inside the caller's transaction and rolls back with it.
            versionCommand.CommandText = "UPDATE replay_info SET capture_tracked=1";
            await versionCommand.ExecuteNonQueryAsync(token);
        }
        var segment = new CaptureSegment(Guid.NewGuid().ToString("N"), identity);
        var durable = new ReplayEvent
        {
            AvailableAtUtc = available, Kind = ReplayEventKind.Capture,
            Capture = new RecordingCaptureEvent(segment.Id, RecordingCapturePhase.Started, DateTimeOffset.UtcNow)
        };
        if (pending.Stage(durable, publish) is { } published) committed.Add(published);
        return segment;
    }

    private ReplayEvent StampAvailableTime(MarketDataArchiveRecord record)
    {
        var replay = record.ToReplayEvent();
        // Keeps available times non-decreasing. If the last time is 10:00:05, a record at 10:00:03
        // is stamped 10:00:05, and a record at 10:00:07 advances it to 10:00:07 UTC.
        _lastAvailableUtc = replay.AvailableAtUtc > _lastAvailableUtc ? replay.AvailableAtUtc.ToUniversalTime() : _lastAvailableUtc;
        return replay with { AvailableAtUtc = _lastAvailableUtc };
    }

    private sealed partial class Subscription : ICommittedMarketSubscription
    {
        private SqliteReplayJournal _owner;
        private readonly Channel<CommittedMarketEvent> _channel;
        private Exception? _failure;
        private int _reading, _disposed;
        public Subscription(SqliteReplayJournal owner, int capacity)
        {
            _owner = owner;
            // The writer uses only TryWrite, so a full buffer makes TryWrite return false instead
            // of waiting or dropping events.
            _channel = Channel.CreateBounded<CommittedMarketEvent>(
                new BoundedChannelOptions(capacity) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait, AllowSynchronousContinuations = false });
        }
        public Exception? Failure => Volatile.Read(ref _failure);
        public bool Publish(CommittedMarketEvent item)
        {
            if (_channel.Writer.TryWrite(item)) return true;
            Fail(new InvalidDataException("Committed market observer exceeded its buffer. No event loss is acceptable; restart with a new observation session."));
            return false;
        }
        public void Fail(Exception exception)
        {
            // Only the first failure is kept. Later calls complete the channel with that first
            // failure.
            Interlocked.CompareExchange(ref _failure, exception, null);
            _channel.Writer.TryComplete(Failure);
        }
        public void Complete() => _channel.Writer.TryComplete();
        public async IAsyncEnumerable<CommittedMarketEvent> ReadAllAsync([EnumeratorCancellation] CancellationToken token = default)
        {
            while (true)
            {
                CommittedMarketEvent item;
                // A false TryRead after a wake-up, for example because the channel completed, just
                // loops back to WaitToReadAsync.
                try { if (!await _channel.Reader.WaitToReadAsync(token)) break; if (!_channel.Reader.TryRead(out item!)) continue; }
                catch when (Failure is not null) { throw Failure; }
                yield return item;
            }
            // After the channel drains, a recorded failure is rethrown with its original stack
            // trace.
            if (Failure is { } failure) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>
        /// The exchange makes disposal run once. It unregisters from the owner under its gate, then
        /// completes the writer so the reader drains and ends.
        /// </summary>
        public ValueTask DisposeAsync() { if (Interlocked.Exchange(ref _disposed, 1) == 0) { lock (_owner._subscriptionsGate) _owner._subscriptions.Remove(this); _channel.Writer.TryComplete(); } return ValueTask.CompletedTask; }
    }
}
