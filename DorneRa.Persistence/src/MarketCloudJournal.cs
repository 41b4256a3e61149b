/*
 * Reads market data captured in per-day SQLite journals in one directory, and removes a journal's
 * raw tier once an upload has been confirmed. Session bars merge rows from a local `realtime_bars`
 * table with context bars from replay blocks, keeping one bar per UTC timestamp as chosen by
 * `MarketBarQuality.ShouldReplace`. Halt intervals are rebuilt from the halt states carried by
 * quotes. Upload pages walk the replay sequence in bounded slices and encode market-family events
 * as JSON rows. The purge path checks the journal head, retention state and WAL checkpoint before
 * it deletes anything.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Application.MarketEvents;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorneRa.Persistence;

/// <summary>Durable, read-only access to captured reception journals.</summary>
public sealed class MarketCloudJournal(string directory) : IMarketCloudJournal
{
    /// <summary>
    /// A missing directory yields an empty array instead of throwing. Ordinal order on `yyyy-MM-dd`
    /// file names is also chronological order.
    /// </summary>
    public string[] Files()
        => Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.sqlite").Order(StringComparer.Ordinal).ToArray()
            : [];

    /// <summary>
    /// Collects every quote up to `to` from all journals, reduces them to state changes, and then
    /// pairs each halt start with the next change to form intervals clipped to the window.
    /// </summary>
    public async Task<IReadOnlyList<TradingHaltInterval>> ReadSessionHaltsAsync(int conId,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        string? instrumentKey = null)
    {
        // If `instrumentKey` is null, both entries are equal and the set holds one key; otherwise
        // quotes under either key are merged.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { instrumentKey ?? "IB:" + conId, "IB:" + conId };
        // File index and sequence break ties between quotes with equal timestamps, so their order
        // stays stable across journals.
        var quotes = new List<(DateTimeOffset Time, int File, long Sequence, TradingHaltState State)>();
        var file = 0;
        // A null lower bound is passed so that quotes before `from` are read, which lets the code
        // know the halt state already in force when the window opens.
        foreach (var path in JournalsAround(from, to))
        { file++; await foreach (var e in ReadJournalKindAsync(path, ReplayEventKind.Quote, keys, null, to, token))
            if (!e.IsContext && e.Quote is { TimestampUtc: var time } q && time < to)
                quotes.Add((time.ToUniversalTime(), file, e.Sequence, q.HaltState)); }

        // Retain only the boundaries that matter: a halt interval may outlast
        // the display window, but noisy repeated quote updates do not.
        var boundaries = new SortedDictionary<DateTimeOffset, TradingHaltState>();
        // Only changes of state are recorded. For example, Normal at t1, Normal at t2 and
        // GeneralHalt at t3 give the boundaries t1→Normal and t3→GeneralHalt.
        TradingHaltState? value = null;
        foreach (var q in quotes.OrderBy(q => q.Time).ThenBy(q => q.File).ThenBy(q => q.Sequence))
        { if (value != q.State) boundaries[q.Time] = q.State; value = q.State; }
        // The latest quote time closes a halt that is still open at the end, so the interval never
        // extends past observed data.
        var observedEnd = quotes.Count == 0 ? DateTimeOffset.MinValue : quotes.Max(q => q.Time);
        // The -1 state is a placeholder; it is never emitted, because an interval is added only
        // after a halt boundary has set `state`.
        var haltStart = (DateTimeOffset?)null; var state = (TradingHaltState)(-1);
        var intervals = new List<TradingHaltInterval>();
        foreach (var boundary in boundaries)
        {
            // Closes the previous halt at this boundary, clipped to [from, to]. For example, a
            // halt from 09:50 to 10:05 in a 10:00–11:00 window yields 10:00–10:05.
            if (haltStart is { } start && boundary.Key > from && start < to)
                intervals.Add(new(start < from ? from : start, boundary.Key < to ? boundary.Key : to, state));
            state = boundary.Value;
            // Only these two states open a halt; any other state ends the current one.
            haltStart = state is TradingHaltState.GeneralHalt or TradingHaltState.VolatilityHalt
                ? boundary.Key : null;
        }
        // A halt with no closing boundary ends at the last observed quote, not at `to`.
        if (haltStart is { } open && open < observedEnd)
            intervals.Add(new(open < from ? from : open, observedEnd < to ? observedEnd : to, state));
        // Drops any interval that became empty or inverted after clipping.
        return intervals.Where(i => i.From < i.To).ToArray();
    }

    /// <summary>
    /// Two passes feed the same `Add`: first the local `realtime_bars` caches in date-named files,
    /// then context bars from the replay journals. Both keep at most one bar per UTC timestamp.
    /// </summary>
    public async Task<IReadOnlyList<ReplayEvent>> ReadSessionBarsAsync(int conId,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        string? instrumentKey = null)
    {
        token.ThrowIfCancellationRequested();
        var result = new Dictionary<DateTimeOffset, ReplayEvent>();
        // An existing bar at a timestamp is kept unless `ShouldReplace` prefers the new one. Every
        // stored event is marked as context with the `IB:conId` key, whichever key matched.
        void Add(RealtimeBarSnapshot bar)
        {
            var time = bar.TimestampUtc.ToUniversalTime();
            if (result.TryGetValue(time, out var current)
                && !MarketBarQuality.ShouldReplace(current.Bar, bar)) return;
            result[time] = new()
            { Kind = ReplayEventKind.HistoricalRealtimeBar, IsContext = true, InstrumentKey = $"IB:{conId}",
              SourceRecordingId = "LOCAL_CACHE", Bar = bar };
        }
        // The file-date window is widened by one day on each side, so a window that starts just
        // after UTC midnight still scans the previous day's file.
        var fromDate = DateOnly.FromDateTime(from.UtcDateTime).AddDays(-1);
        var toDate = DateOnly.FromDateTime(to.UtcDateTime).AddDays(1);
        var paths = Files();
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            // Files whose names are not a `yyyy-MM-dd` date, or that fall outside the widened
            // range, are skipped in this pass.
            if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd",
                    out var day) || day < fromDate || day > toDate) continue;
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            await connection.OpenAsync(token);
            await using var command = connection.CreateCommand();
            // A file without a `realtime_bars` table contributes nothing to this pass.
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='realtime_bars'";
            if (await command.ExecuteScalarAsync(token) is null) continue;
            // Older caches lack the `observation_json` column; selecting NULL in its place keeps
            // column index 8 valid in both layouts.
            command.CommandText =
                "SELECT 1 FROM pragma_table_info('realtime_bars') WHERE name='observation_json'";
            const string observation = "observation_json";
            var hasObservation = await command.ExecuteScalarAsync(token) is not null;
            // `julianday` compares instants rather than text, so stored ISO strings in other
            // formats still match the half-open range. `ORDER BY id` replays rows in insertion
            // order through `ShouldReplace`.
            command.CommandText =
                "SELECT timestamp_utc,open,high,low,close,wap,volume,trade_count," +
                $"{(hasObservation ? observation : "NULL")} FROM realtime_bars " +
                "WHERE instrument_key IN ($key,$fallback) " +
                "AND julianday(timestamp_utc)>=julianday($from) " +
                "AND julianday(timestamp_utc)<julianday($to) ORDER BY id";
            // `$key` and `$fallback` are the same value when no instrument key is given.
            command.Parameters.AddWithValue("$key", instrumentKey ?? $"IB:{conId}");
            command.Parameters.AddWithValue("$fallback", $"IB:{conId}");
            command.Parameters.AddWithValue("$from", from.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$to", to.ToUniversalTime().ToString("O"));
            // Cancelling the token also interrupts a running command, not only the awaits between
            // rows.
            using var registration = token.Register(command.Cancel);
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                // The parsed time is used only when the row has to be rebuilt from its columns.
                var time = DateTimeOffset.Parse(
                    reader.GetString(0), CultureInfo.InvariantCulture).ToUniversalTime();
                // Old local caches lack the trade-only observation.
                var canonical = reader.IsDBNull(8)
                    ? null : JsonSerializer.Deserialize<RealtimeBarSnapshot>(reader.GetString(8), WireJson);
                // A row whose observation exists but fails `TradePricePolicy` is dropped outright,
                // not rebuilt from its price columns.
                if (canonical is not null && !TradePricePolicy.IsEligible(canonical)) continue;
                if (canonical is not null) { Add(canonical); continue; }
                // The price columns are read as text and parsed with the invariant culture.
                Add(new RealtimeBarSnapshot
                {
                    InstrumentKey = $"IB:{conId}", TimestampUtc = time,
                    Open = Decimal(reader, 1), High = Decimal(reader, 2),
                    Low = Decimal(reader, 3), Close = Decimal(reader, 4),
                    Wap = Decimal(reader, 5), Volume = reader.GetInt64(6),
                    TradeCount = reader.GetInt32(7)
                });
            }
        }
        // Second pass: bars from the replay journals compete with cache rows at the same timestamp
        // through `Add`.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { instrumentKey ?? "IB:" + conId, "IB:" + conId };
        foreach (var path in JournalsAround(from, to))
        {
            // Only context events are taken from both bar kinds, and only those inside [from, to)
            // that pass `TradePricePolicy`.
            foreach (var kind in new[] { ReplayEventKind.HistoricalRealtimeBar, ReplayEventKind.RealtimeBar })
                await foreach (var e in ReadJournalKindAsync(path, kind, keys, from, to, token))
                    if (e.IsContext && e.Bar is { } bar
                        && bar.TimestampUtc >= from && bar.TimestampUtc < to
                        && TradePricePolicy.IsEligible(bar))
                        Add(bar);
        }
        // The result is sorted ascending by UTC time.
        return result.OrderBy(p => p.Key).Select(p => p.Value).ToArray();
    }

    /// <summary>
    /// The bounds are ignored, so every journal in the directory is scanned.
    /// </summary>
    private IEnumerable<string> JournalsAround(DateTimeOffset from, DateTimeOffset to) => Files();

    /// <summary>
    /// A deferred transaction gives each journal one consistent read snapshot. The format is
    /// checked before any block is read. Events are yielded key by key, in set order.
    /// </summary>
    private static async IAsyncEnumerable<ReplayEvent> ReadJournalKindAsync(string path,
        ReplayEventKind kind, IReadOnlySet<string> keys, DateTimeOffset? from,
        DateTimeOffset? to, [EnumeratorCancellation] CancellationToken token)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        await using var transaction = connection.BeginTransaction(deferred: true);
        await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
        var store = new ReplayBlockStore(connection, transaction);
        foreach (var key in keys)
            await foreach (var e in store.ReadKindAsync(kind, key, from, to, token))
                yield return e;
    }

    /// <summary>
    /// Read exactly the journal's ordered replay blocks.
    /// </summary>
    public async Task<IReadOnlyList<ReplayEvent>> ReadBarsAsync(int conId,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        // Unlike the session read, this keeps the whole replay event, whether context or live.
        var result = new Dictionary<DateTimeOffset, ReplayEvent>();
        foreach (var path in Files())
        {
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            await connection.OpenAsync(token);
            await using var transaction = connection.BeginTransaction(deferred: true);
            await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
            var store = new ReplayBlockStore(connection, transaction);
            // The key set is rebuilt for each file: `IB:conId` plus the stable key of every
            // instrument definition in that file with the same `ConId`.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { $"IB:{conId}" };
            await foreach (var e in store.ReadKindAsync(ReplayEventKind.Instrument, token: token))
                if (e.Definition?.Instrument.ConId == conId) keys.Add(e.Definition.Instrument.StableKey);
            // Both bar kinds go into one map; a later bar replaces an earlier one at the same
            // timestamp only when `ShouldReplace` allows it.
            foreach (var kind in new[]
                {
                    ReplayEventKind.RealtimeBar,
                    ReplayEventKind.HistoricalRealtimeBar
                })
                await foreach (var item in store.ReadKindAsync(kind, fromUtc: from, toUtc: to, token: token))
                    if (item.Bar is { } bar && keys.Contains(item.InstrumentKey)
                        && bar.TimestampUtc >= from && bar.TimestampUtc < to
                        && (!result.TryGetValue(bar.TimestampUtc, out var old)
                            || MarketBarQuality.ShouldReplace(old.Bar, bar)))
                        result[bar.TimestampUtc] = item;
        }
        return result.OrderBy(p => p.Key).Select(p => p.Value).ToArray();
    }

    /// <summary>True only when this exact LEDGER knows its raw tier was removed.</summary>
    public async Task<bool> IsRawRemovedAsync(string path, CancellationToken token)
    {
        // A read-only connection means this check cannot change the file.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        return await MarketJournalRetention.IsRawRemovedAsync(connection, token: token);
    }

    /// <summary>
    /// Purges without requiring the capture to be sealed.
    /// </summary>
    public Task<bool> PurgeConfirmedAsync(string path, Guid sourceId, long sequence,
        CancellationToken token) =>
        PurgeConfirmedCoreAsync(path, sourceId, sequence, false, token);

    /// <summary>
    /// Purges only a journal that has stopped changing and whose last block is a completed capture.
    /// </summary>
    public Task<bool> PurgeSealedConfirmedAsync(string path, Guid sourceId,
        long sequence, CancellationToken token) =>
        PurgeConfirmedCoreAsync(path, sourceId, sequence, true, token);

    /// <summary>
    /// Returns false without deleting whenever the journal no longer matches what the caller
    /// confirmed.
    /// </summary>
    private async Task<bool> PurgeConfirmedCoreAsync(string path, Guid sourceId,
        long sequence, bool requireSealedCapture, CancellationToken token)
    {
        // The path must match a listed file exactly under ordinal comparison, so a relative or
        // differently cased path throws.
        if (!Files().Contains(path, StringComparer.Ordinal))
            throw new InvalidDataException("Only an existing reception journal can be purged.");
        // Source id and maximum sequence must both equal the confirmed values; any newer write
        // makes this return false, so unconfirmed data is kept.
        var head = await LocalMarketStorage.JournalHead(path, token);
        if (head.SourceId != sourceId || head.MaxSequence != sequence) return false;
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        // A journal already purged returns false, so a repeated call reports no removal.
        if (await MarketJournalRetention.IsRawRemovedAsync(connection, token: token))
            return false;
        await using var command = connection.CreateCommand();
        if (requireSealedCapture)
        {
            // Reject any journal that can still grow or commit recent writes.
            var now = DateTime.UtcNow;
            // Both the database and its `-wal` file must be untouched for ten minutes. A missing
            // `-wal` file reports a very old time, so it does not block the purge.
            var cutoff = now.AddMinutes(-10);
            if (File.GetLastWriteTimeUtc(path) > cutoff
                || File.GetLastWriteTimeUtc(path + "-wal") > cutoff) return false;
            // The last block must carry the confirmed sequence and a Completed capture phase.
            var last = await new ReplayBlockStore(connection, null).LastAsync(token);
            if (last?.Sequence != sequence || last.Capture
                is not { Phase: RecordingCapturePhase.Completed }) return false;
        }
        // Waits up to 5000 ms for locks instead of failing at once.
        command.CommandText = "PRAGMA busy_timeout=5000";
        await command.ExecuteNonQueryAsync(token);
        // Checkpoint first so callers only serve rows actually removed from
        // WAL frames, not rows hidden by an attached reader snapshot.
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        // The first column of the checkpoint result is the busy flag; no row, or a nonzero value,
        // means the WAL was not fully truncated, and the purge stops.
        await using (var wal = await command.ExecuteReaderAsync(token))
            if (!await wal.ReadAsync(token) || wal.GetInt32(0) != 0) return false;
        await MarketJournalRetention.RemoveRawAsync(connection, token);
        return true;
    }

    /// <summary>
    /// Returns a cursor and the encoded market events that follow `after` in sequence order.
    /// </summary>
    public async Task<MarketCloudPage> ReadUploadPageAsync(string path,
        long after, CancellationToken token)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        await using var transaction = connection.BeginTransaction(deferred: true);
        await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT recording_id FROM replay_identity WHERE singleton=1";
        // The recording id is stored as 32 hex digits without hyphens (`N` format).
        var sourceId = Guid.ParseExact((string)(await command.ExecuteScalarAsync(token))!, "N");
        var store = new ReplayBlockStore(connection, transaction);
        // Maps each stable key to its contract id; a later definition for the same key overwrites
        // an earlier one.
        var definitions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await foreach (var known in store.ReadKindAsync(ReplayEventKind.Instrument,
            token: token))
            if (known.Definition is { } instrument)
                definitions[instrument.Instrument.StableKey] = instrument.Instrument.ConId;

        // The cursor moves past every event read, including skipped ones, so those are not read
        // again on the next page.
        var last = after;
        // Keep one pulled page within 4 MB.
        const int batchBytes = 4 * 1024 * 1024;
        var events = new List<MarketCloudEvent>();
        var bytes = 0;
        // Reads one slice of sequences, from `after` up to `after + 5000`, as `ReadAsync` bounds
        // them.
        await foreach (var replay in store.ReadAsync(after, after + 5000, token))
        {
            // Saved so the cursor can step back if this event does not fit on the page.
            var before = last;
            last = replay.Sequence;
            if (replay.IsContext || !MarketEventRowCodec.IsMarketFamily(replay.Kind)) continue;
            var conId = definitions.GetValueOrDefault(replay.InstrumentKey);
            // Falls back to parsing the key itself; for example, `IB:1234` gives 1234.
            if (conId <= 0 && replay.InstrumentKey.StartsWith("IB:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(replay.InstrumentKey.AsSpan(3), out conId);
            // A market event without a positive contract id aborts the whole page instead of being
            // skipped.
            if (conId <= 0) throw new InvalidDataException(
                "The market recording has no contract identity for " + replay.InstrumentKey);
            var row = MarketEventRowCodec.ToRow(replay, replay.Sequence, conId,
                MarketEventRowCodec.Provenance(replay));
            var raw = row.ToJsonString(MarketEventRowCodec.WireOptions);
            // Counts the UTF-8 length of the row plus one byte.
            var size = System.Text.Encoding.UTF8.GetByteCount(raw) + 1;
            // The first event is always accepted, even if it alone exceeds 4 MB. An overflowing
            // event moves the cursor back, so the next page starts with it.
            if (events.Count > 0 && bytes + size > batchBytes) { last = before; break; }
            events.Add(new MarketCloudEvent(replay.Sequence, conId,
                row["family"]!.GetValue<string>(),
                MarketEventRowCodec.MarketTime(replay), raw));
            bytes += size;
        }
        // A page can be empty while the cursor still advances, when every event in the slice was
        // context or not a market family.
        return new MarketCloudPage(sourceId, last, events);
    }

    /// <summary>
    /// Web defaults match camelCase property names case-insensitively when the stored observations
    /// are read.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Price columns are parsed from their text form with the invariant culture.
    /// </summary>
    private static decimal Decimal(DbDataReader r, int i)
        => decimal.Parse(r.GetString(i), CultureInfo.InvariantCulture);

}
