/*
 * Writes and checks capture markers in the SQLite trading and portfolio business journals.
 * BusinessCaptureWriter lets one write in at a time through a semaphore-backed Lease. The first
 * tracked append in a segment also sets the info version and inserts a Started marker in the same
 * transaction. Later appends check that marker is still stored, and CompleteAsync adds a Completed
 * marker in its own transaction. BusinessCaptureReplay walks stored events in sequence order,
 * checking continuity and that each tracked event falls inside an open segment.
 * BusinessJournalPayload serializes ordinary events, refusing markers and payloads over the size
 * limit; writers call EnterAsync, then BeforeAppendAsync inside the append transaction, then
 * Committed or Failed, then Dispose.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using DorneRa.Application;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Replays business journal capture markers, checking sequence continuity and that each business
/// event belongs to an open writer segment.
/// </summary>
internal sealed class BusinessCaptureReplay
{
    /// <summary>
    /// Collects the capture summary; _open holds the segment ids whose Started marker has been seen
    /// and no later marker has closed.
    /// </summary>
    private readonly RecordingCaptureTracker _tracker = new();
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// _previous is the last sequence seen; _tracking switches on at the first capture marker, and
    /// only from then on must each sequence be exactly one more than the last.
    /// </summary>
    private long _previous;
    private bool _tracking;

    public RecordingCaptureSummary Summary => _tracker.Summary;

    /// <summary>
    /// Callers must pass events in ascending sequence order. A marker must name the writer segment
    /// it was stored under; an event with no segment counts as untracked; an event with a segment
    /// needs that segment open. For example, sequences 5 (Started marker), 6, then 8 throw at 8,
    /// because 8 is not 5 + 1 + 1.
    /// </summary>
    public void Observe(long sequence, RecordingCaptureEvent? capture, string? segment)
    {
        if (_tracking && sequence != _previous + 1)
        {
            throw new InvalidDataException("The tracked business recording contains a sequence gap.");
        }
        // Updated even before tracking starts, so the first tracked step is measured from the last
        // untracked sequence.
        _previous = sequence;
        if (capture is not null)
        {
            if (segment != capture.SegmentId)
            {
                throw new InvalidDataException("Capture marker and writer segment differ.");
            }
            _tracker.Observe(new ReplayEvent
            {
                Kind = ReplayEventKind.Capture,
                Capture = capture,
            });
            _tracking = true;
            // Any phase other than Started closes the segment, so events tagged with it after a
            // Completed marker are rejected below.
            if (capture.Phase == RecordingCapturePhase.Started)
            {
                _open.Add(segment);
            }
            else
            {
                _open.Remove(segment);
            }
        }
        else if (segment is null)
        {
            _tracker.ObserveUntrackedEvent(true);
        }
        else if (!_open.Contains(segment))
        {
            throw new InvalidDataException("A business event belongs to an absent or closed writer segment.");
        }
    }

    /// <summary>
    /// Returns no bytes for a null segment; otherwise returns the UTF-8 bytes of a tagged form of
    /// the segment id.
    /// </summary>
    public static byte[] SegmentHash(string? segment) =>
        segment is null ? [] : Encoding.UTF8.GetBytes("|capture-segment=" + segment);

    /// <summary>
    /// The prefix becomes part of the table name, e.g. "trading" checks trading_events. Returns
    /// true only when exactly one capture_segment column is reported.
    /// </summary>
    public static async Task<bool> HasColumnAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string prefix,
        CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('" + prefix + "_events') WHERE name='capture_segment'";
        return Convert.ToInt64(await command.ExecuteScalarAsync(token)) == 1;
    }

    /// <summary>
    /// A portfolio marker must have the Capture kind, a Capture payload and a valid identity, and
    /// must carry no value, position, PnL or message.
    /// </summary>
    public static void Validate(PortfolioEvent item)
    {
        if (item.Kind != PortfolioEventKind.Capture || item.Capture is null)
        {
            throw new InvalidDataException("Unexpected portfolio capture metadata.");
        }
        ValidateIdentity(item.Id, item.Account, item.Connection, item.Generation, item.ReceivedAtUtc, item.Capture);
        if (item.Value is not null || item.Position is not null || item.Pnl is not null || item.Message != "")
        {
            throw new InvalidDataException("Capture markers cannot contain portfolio values.");
        }
    }

    public static void Validate(TradingEvent item)
    {
        if (item.Kind != TradingEventKind.Capture || item.Capture is null)
        {
            throw new InvalidDataException("Unexpected trading capture metadata.");
        }
        ValidateIdentity(item.Id, item.Account, item.Connection, item.Generation, item.ReceivedAtUtc, item.Capture);
        // Round-trips through JSON so every property outside the identity set must serialize as
        // null, without naming each trading field here.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(item));
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name is not ("Id" or "Account" or "Capture" or "Message" or "Connection"
                    or "Generation" or "ReceivedAtUtc" or "Kind")
                && property.Value.ValueKind != JsonValueKind.Null)
            {
                throw new InvalidDataException("Capture markers cannot contain trading values.");
            }
        }
        // Message passes the loop above because a non-null message is allowed through it, so its
        // emptiness is checked separately.
        if (item.Message != "") throw new InvalidDataException("Unexpected capture message.");
    }

    /// <summary>
    /// Checks only that the raw JSON has a Capture object with the three fields present; their
    /// values are not checked here.
    /// </summary>
    public static void ValidateMarkerJson(JsonElement root)
    {
        if (!root.TryGetProperty("Capture", out var capture) || capture.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Missing business capture marker.");
        }
        foreach (var required in new[] { "SegmentId", "Phase", "ObservedAtUtc" })
        {
            if (!capture.TryGetProperty(required, out _))
            {
                throw new InvalidDataException("Missing business capture field: " + required);
            }
        }
    }

    /// <summary>
    /// The id must parse as a 32-hex-digit "N" GUID other than Guid.Empty. Account and connection
    /// must be "$capture", generation must equal the segment id, and the received time must be set.
    /// </summary>
    private static void ValidateIdentity(
        string id,
        string account,
        string connection,
        string generation,
        DateTimeOffset received,
        RecordingCaptureEvent capture)
    {
        if (!Guid.TryParseExact(id, "N", out var parsed) || parsed == Guid.Empty
            || account != "$capture" || connection != "$capture" || generation != capture.SegmentId
            || received == default)
        {
            throw new InvalidDataException("Invalid business capture identity.");
        }
        RecordingCaptureEvent.Validate(new ReplayEvent
        {
            Kind = ReplayEventKind.Capture,
            Capture = capture,
        });
    }
}

/// <summary>
/// Serializes business journal writes and makes capture begin/end markers part of the same append
/// transaction.
/// </summary>
internal sealed class BusinessCaptureWriter
{
    private string _path;
    private bool _trading;
    private bool _enabled;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile because EnterAsync and the close methods read and set these before taking the gate.
    /// </summary>
    private volatile bool _closing;
    private volatile bool _abandonRequested;
    private bool _closed;
    private bool _started;
    /// <summary>
    /// Cached so the stored start row can be compared by exact string, and so a retry after a
    /// rollback reuses the same payload.
    /// </summary>
    private string? _startPayload;
    private string? _endPayload;
    private Exception? _failure;
    private Lease? _active;
    private readonly string _prefix;
    /// <summary>
    /// Fresh GUIDs per instance, so each writer instance records exactly one segment with fixed
    /// start and end marker ids.
    /// </summary>
    private readonly string _segment;
    private readonly string _startId;
    private readonly string _endId;

    /// <summary>
    /// Null when capture is disabled; Lease uses this to skip failure tracking.
    /// </summary>
    public string? Segment => _enabled ? _segment : null;

    public BusinessCaptureWriter(string path, bool trading, bool enabled)
    {
        _path = path;
        _trading = trading;
        _enabled = enabled;
        _prefix = _trading ? "trading" : "portfolio";
        _segment = Guid.NewGuid().ToString("N");
        _startId = Guid.NewGuid().ToString("N");
        _endId = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// _closing is checked before waiting, to fail fast, and again after acquiring, because a close
    /// may begin while this call waits. The gate is released before throwing so it is not left
    /// held. The returned lease becomes _active, which BeforeAppendAsync requires.
    /// </summary>
    public async Task<Lease> EnterAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_closing, this);
        await _gate.WaitAsync(token);
        if (_closing)
        {
            _gate.Release();
            throw new ObjectDisposedException("Business journal writer");
        }
        return _active = new Lease(this);
    }

    /// <summary>
    /// Adds the capture_segment column only when absent; SQLite gives existing rows NULL in the new
    /// column.
    /// </summary>
    public static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string prefix,
        CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('" + prefix + "_events') WHERE name='capture_segment'";
        var exists = Convert.ToInt64(await command.ExecuteScalarAsync(token)) != 0;
        if (!exists)
        {
            command.CommandText = "ALTER TABLE " + prefix + "_events ADD COLUMN capture_segment TEXT";
            await command.ExecuteNonQueryAsync(token);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Must run inside the caller's append transaction before the event is inserted. It does
    /// nothing when disabled. Before a Started marker has been committed, it sets the version and
    /// inserts the marker; after that, it requires the stored start row to still match the cached
    /// payload.
    /// </summary>
    public async Task BeforeAppendAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset received,
        CancellationToken token)
    {
        if (!_enabled)
        {
            return;
        }
        var lease = _active ?? throw new InvalidOperationException(
            "Capture writes require the shared writer lease.");
        // Marks the lease so Dispose records a failure if this write never confirms its commit.
        lease.Touched = true;
        if (_started)
        {
            await using var verify = connection.CreateCommand();
            verify.Transaction = transaction;
            verify.CommandText =
                "SELECT payload FROM " + _prefix + "_events WHERE id=$id AND capture_segment=$segment";
            verify.Parameters.AddWithValue("$id", _startId);
            verify.Parameters.AddWithValue("$segment", _segment);
            if ((string?)await verify.ExecuteScalarAsync(token) != _startPayload)
            {
                throw new InvalidDataException("The active business recording was removed or replaced.");
            }
        }
        else
        {
            // If a first attempt rolls back, _started stays false and the next append inserts this
            // same payload again, keeping the first attempt's received time.
            _startPayload ??= Marker(_startId, RecordingCapturePhase.Started, received);
            await using var upgrade = connection.CreateCommand();
            upgrade.Transaction = transaction;
            upgrade.CommandText =
                $"UPDATE {_prefix}_info SET version={(_trading ? 21 : 3)}";
            await upgrade.ExecuteNonQueryAsync(token);
            await InsertAsync(connection, transaction, _startId, _startPayload, token);
            // Only on the lease; the writer's _started is set once Committed confirms the
            // transaction.
            lease.Started = true;
        }
    }

    /// <summary>
    /// Stops admitting writes without writing the end marker; completion then reports the capture
    /// as abandoned.
    /// </summary>
    public async Task AbandonAsync(CancellationToken token = default)
    {
        // No end marker is written. Waiting on the gate lets an active lease finish, and the gate
        // is released at once; a later CompleteAsync then throws.
        _abandonRequested = true;
        _closing = true;
        await _gate.WaitAsync(token);
        _gate.Release();
    }

    public async Task CompleteAsync(CancellationToken token = default)
    {
        // Set before waiting so EnterAsync calls queued behind the current lease are refused.
        _closing = true;
        await _gate.WaitAsync(token);
        try
        {
            _closing = true;
            // Repeat calls after a successful close return without touching the database.
            if (_closed)
            {
                return;
            }
            if (_abandonRequested)
            {
                throw new IOException(
                    "Business capture was abandoned; its recorded prefix remains incomplete.");
            }
            if (_failure is not null)
            {
                throw new IOException("A business capture write failed; the segment cannot be certified closed.", _failure);
            }
            // With capture disabled, or no committed start marker, there is nothing to close, so
            // no end marker is written.
            if (!_enabled || !_started)
            {
                _closed = true;
                return;
            }
            // Uses its own unpooled connection with a 10-second timeout, separate from the
            // writers' connections.
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = _path,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
                DefaultTimeout = 10,
            }.ToString();
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(token);
            await using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT payload FROM " + _prefix + "_events WHERE id=$id AND capture_segment=$segment";
            command.Parameters.AddWithValue("$id", _startId);
            command.Parameters.AddWithValue("$segment", _segment);
            if ((string?)await command.ExecuteScalarAsync(token) != _startPayload)
            {
                throw new InvalidDataException("The business recording identity changed before closure.");
            }
            command.Parameters.Clear();
            command.CommandText = "SELECT version FROM " + _prefix + "_info";
            if (Convert.ToInt32(await command.ExecuteScalarAsync(token)) != (_trading ? 21 : 3))
            {
                throw new InvalidDataException("The business capture format changed before closure.");
            }
            command.CommandText = "SELECT payload FROM " + _prefix + "_events WHERE id=$id";
            command.Parameters.AddWithValue("$id", _endId);
            // If an end row already exists, it is accepted only when it equals the cached end
            // payload, and nothing is inserted again.
            if (await command.ExecuteScalarAsync(token) is string stored)
            {
                if (_endPayload is null || stored != _endPayload)
                {
                    throw new InvalidDataException("The business completion identity changed.");
                }
                _closed = true;
                return;
            }
            // The end marker's received time is the latest of the current clock and every stored
            // ReceivedAtUtc. If any stored event carries a later time than the clock, that later
            // time is used, so the end marker is not dated before any event.
            var floor = DateTimeOffset.UtcNow;
            command.Parameters.Clear();
            command.CommandText = "SELECT json_extract(payload,'$.ReceivedAtUtc') FROM " + _prefix + "_events";
            await using (var reader = await command.ExecuteReaderAsync(token))
            {
                while (await reader.ReadAsync(token))
                {
                    var value = DateTimeOffset.Parse(reader.GetString(0), System.Globalization.CultureInfo.InvariantCulture);
                    if (value > floor)
                    {
                        floor = value;
                    }
                }
            }
            // Cached so a retry after a failed commit writes the identical payload, which the
            // existing-row check above accepts.
            _endPayload ??= Marker(_endId, RecordingCapturePhase.Completed, floor);
            await InsertAsync(connection, transaction, _endId, _endPayload, token);
            transaction.Commit();
            _closed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds a marker with the identity ValidateIdentity expects. ObservedAtUtc is taken now,
    /// while ReceivedAtUtc comes from the caller.
    /// </summary>
    private string Marker(string id, RecordingCapturePhase phase, DateTimeOffset received)
    {
        var capture = new RecordingCaptureEvent(_segment, phase, DateTimeOffset.UtcNow);
        return _trading
            ? JsonSerializer.Serialize(new TradingEvent
                {
                    Id = id,
                    Account = "$capture",
                    Connection = "$capture",
                    Generation = _segment,
                    Kind = TradingEventKind.Capture,
                    ReceivedAtUtc = received,
                    Capture = capture,
                })
            : JsonSerializer.Serialize(new PortfolioEvent
                {
                    Id = id,
                    Account = "$capture",
                    Connection = "$capture",
                    Generation = _segment,
                    Kind = PortfolioEventKind.Capture,
                    ReceivedAtUtc = received,
                    Capture = capture,
                });
    }

    /// <summary>
    /// Writes the account column as '$capture' and tags the row with this writer's segment.
    /// </summary>
    private async Task InsertAsync(SqliteConnection connection, SqliteTransaction transaction,
        string id, string payload, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO " + _prefix +
            "_events(id,account,payload,capture_segment) VALUES($id,'$capture',$payload,$segment)";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$payload", payload);
        command.Parameters.AddWithValue("$segment", _segment);
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>Holds the writer's serialized gate for one write; an unconfirmed tracked write is recorded as a failure.</summary>
    internal sealed class Lease : IDisposable
    {
        readonly BusinessCaptureWriter _owner;
        internal bool Touched;
        /// <summary>
        /// Touched means a tracked write was attempted under this lease; Started means this lease
        /// inserted the Started marker.
        /// </summary>
        internal bool Started;
        bool _committed;
        bool _disposed;

        public Lease(BusinessCaptureWriter owner) => _owner = owner;
        public void ExpectWrite() { if (_owner.Segment is not null) Touched = true; }
        /// <summary>
        /// An IOException, or a SQLite error other than code 19 (constraint), becomes the writer's
        /// failure when capture is enabled; only the first failure is kept. A code-19 error clears
        /// Touched, so a rejected write does not count as unconfirmed.
        /// </summary>
        public void Failed(Exception error)
        {
            if (_owner.Segment is not null && (error is IOException or SqliteException { SqliteErrorCode: not 19 }))
                _owner._failure ??= error;
            else if (error is SqliteException { SqliteErrorCode: 19 })
                Touched = false;
        }
        /// <summary>
        /// Promotes Started to the writer only after commit, so a rolled-back marker is inserted
        /// again on the next append.
        /// </summary>
        public void Committed() { _committed = true; if (Started) _owner._started = true; }

        /// <summary>
        /// Runs once. An attempted write that was never committed poisons CompleteAsync; the lease
        /// then clears _active and frees the gate for the next writer.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (Touched && !_committed) _owner._failure ??= new IOException(
                "A tracked business write did not confirm its transaction.");
            _owner._active = null;
            _owner._gate.Release();
        }
    }
}

internal static class BusinessJournalPayload
{
    /// <summary>
    /// Measured in UTF-8 bytes, not characters.
    /// </summary>
    public const int MaximumBytes = 4000000;

    /// <summary>
    /// Markers are refused here because only the writer creates them; ordinary events must also
    /// pass the archive's own validation.
    /// </summary>
    public static string Serialize(PortfolioEvent item)
    {
        if (item.Capture is not null || item.Kind == PortfolioEventKind.Capture)
        {
            throw new InvalidDataException("Capture markers belong to the journal owner.");
        }
        PortfolioReplayArchive.Validate(item);
        return SerializeChecked(item);
    }

    public static string Serialize(TradingEvent item)
    {
        if (item.Capture is not null || item.Kind == TradingEventKind.Capture)
        {
            throw new InvalidDataException("Capture markers belong to the journal owner.");
        }
        TradingReplayArchive.Validate(item);
        return SerializeChecked(item);
    }

    private static string SerializeChecked<T>(T item)
    {
        // Counting bytes matters for non-ASCII text: 2,100,000 two-byte characters are 4,200,000
        // bytes and are rejected.
        var json = JsonSerializer.Serialize(item);
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes)
        {
            throw new InvalidDataException(
                "Business journal event exceeds the replay reader's 4 MB limit; it was not recorded.");
        }
        return json;
    }
}
