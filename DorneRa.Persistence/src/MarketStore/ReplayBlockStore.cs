/*
 * Keeps a contiguous journal of replay events in SQLite as one commit row per appended batch, plus
 * compressed and SHA-256 checked blocks that hold that batch's events. AppendAsync checks that the
 * batch continues the last recorded sequence and writes the commit row. It then groups the events
 * by kind and instrument, and WriteBlockAsync encodes, compresses, hashes and inserts each group
 * as a block. ReadAsync finds the commits overlapping a sequence range and decodes all their
 * blocks through ReadCommitAsync, while ReadKindAsync queries blocks directly by kind, instrument
 * and time span. Every statement is built by Command on the connection and transaction passed to
 * the constructor, so a commit row and its blocks share the caller's transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence.MarketStore;

/// <summary>Transactional, integrity-checked replay store.</summary>
internal sealed class ReplayBlockStore(SqliteConnection connection, SqliteTransaction transaction)
{
    /// <summary>
    /// Used only by Command to bind each statement; no method here opens, commits or disposes the
    /// connection or the transaction.
    /// </summary>
    private SqliteConnection connection = connection;
    private SqliteTransaction transaction = transaction;

    public const int FormatVersion = 6;
    /// <summary>
    /// A kind-and-instrument group of fewer than 32 events goes into the kind's shared block, while
    /// a group of exactly 32 gets blocks of its own.
    /// </summary>
    private const int SharedBlockThreshold = 32;
    /// <summary>
    /// Caps every written block, so a group of 9,000 events becomes blocks of 4,000, 4,000 and
    /// 1,000 rows.
    /// </summary>
    private const int MaxRowsPerBlock = 4_000;

    /// <summary>
    /// A commit is keyed by its first sequence, and each block points back to it through
    /// commit_first. instrument_key is null when a block holds more than one instrument, and the
    /// second index serves ReadKindAsync's kind, key and time filter.
    /// </summary>
    public static string SchemaSql => """
        CREATE TABLE IF NOT EXISTS replay_commits (
            first_sequence INTEGER PRIMARY KEY,
            last_sequence INTEGER NOT NULL,
            row_count INTEGER NOT NULL,
            last_available_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS replay_blocks (
            id INTEGER PRIMARY KEY,
            commit_first INTEGER NOT NULL,
            kind INTEGER NOT NULL,
            instrument_key TEXT NULL,
            first_sequence INTEGER NOT NULL,
            last_sequence INTEGER NOT NULL,
            row_count INTEGER NOT NULL,
            first_utc INTEGER NOT NULL,
            last_utc INTEGER NOT NULL,
            layout INTEGER NOT NULL,
            codec INTEGER NOT NULL,
            raw_length INTEGER NOT NULL,
            data_sha256 BLOB NOT NULL,
            data BLOB NOT NULL);
        CREATE INDEX IF NOT EXISTS replay_blocks_by_commit ON replay_blocks(commit_first);
        CREATE INDEX IF NOT EXISTS replay_blocks_by_instrument ON replay_blocks(kind, instrument_key, first_utc);
        """;

    public async Task<long> MaxSequenceAsync(CancellationToken token)
    {
        // Commits are contiguous, so the last_sequence of the commit with the highest
        // first_sequence is the highest recorded sequence. An empty journal gives 0, which makes 1
        // the first sequence AppendAsync accepts.
        using var command = Command("SELECT last_sequence FROM replay_commits ORDER BY first_sequence DESC LIMIT 1");
        var value = await command.ExecuteScalarAsync(token);
        return value is long number ? number : 0;
    }

    /// <summary>Row count and sequence bounds over the whole journal.</summary>
    public async Task<(long rows, long firstSequence, long lastSequence)> BoundsAsync(CancellationToken token)
    {
        // COALESCE turns an empty journal into (0, 0, 0) rather than nulls, so the one aggregate
        // row can always be read as integers.
        using var command = Command("SELECT COALESCE(SUM(row_count),0), COALESCE(MIN(first_sequence),0), COALESCE(MAX(last_sequence),0) FROM replay_commits");
        await using var reader = await command.ExecuteReaderAsync(token);
        await reader.ReadAsync(token);
        return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    /// <summary>The availability time recorded with the latest commit.</summary>
    public async Task<DateTimeOffset?> LastAvailableAsync(CancellationToken token)
    {
        // AppendAsync stores this as round-trip "O" text, so invariant parsing restores the exact
        // instant. The result is null when no commit exists.
        using var command = Command("SELECT last_available_utc FROM replay_commits ORDER BY first_sequence DESC LIMIT 1");
        return await command.ExecuteScalarAsync(token) is string text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>The most recent recorded market event, found without reading the whole journal.</summary>
    public async Task<ReplayEvent?> LastAsync(CancellationToken token)
    {
        // The window (last - 1, last] holds only the final sequence, so only the final commit is
        // decoded. A non-empty journal that yields nothing there is treated as damaged.
        var last = await MaxSequenceAsync(token);
        if (last == 0) return null;
        await foreach (var item in ReadAsync(last - 1, last, token)) return item;
        throw new InvalidDataException("The last recorded event is missing.");
    }

    /// <summary>One event by sequence, or null when it is not recorded.</summary>
    public async Task<ReplayEvent?> AtAsync(long sequence, CancellationToken token)
    {
        // Uses the same one-sequence window. A sequence at or below zero, or above the maximum,
        // matches no commit and returns null.
        await foreach (var item in ReadAsync(sequence - 1, sequence, token)) return item;
        return null;
    }

    /// <summary>
    /// Streams the events whose sequence lies after <paramref name="after"/> and up to
    /// <paramref name="upTo"/>, reading one commit at a time and returning them in sequence.
    /// </summary>
    public async IAsyncEnumerable<ReplayEvent> ReadAsync(long after, long upTo, [EnumeratorCancellation] CancellationToken token)
    {
        // An empty or inverted range returns before any query runs.
        if (upTo <= after) yield break;
        var commits = new List<long>();
        // A commit overlaps (after, upTo] when it ends after `after` and starts at or before upTo.
        // For example, commits 1–10 and 11–20 with after = 5 and upTo = 12 both match. The ids are
        // collected first, and the lookup reader is disposed before any block query runs.
        using (var lookup = Command("SELECT first_sequence FROM replay_commits WHERE last_sequence > $after AND first_sequence <= $upTo ORDER BY first_sequence"))
        {
            lookup.Parameters.AddWithValue("$after", after);
            lookup.Parameters.AddWithValue("$upTo", upTo);
            await using var reader = await lookup.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) commits.Add(reader.GetInt64(0));
        }

        foreach (var commit in commits)
        {
            token.ThrowIfCancellationRequested();
            // Whole commits are decoded and then trimmed to the range, so the example above yields
            // events 6 through 12.
            foreach (var item in await ReadCommitAsync(commit, token))
                if (item.Sequence > after && item.Sequence <= upTo) yield return item;
        }
    }

    /// <summary>
    /// Streams the blocks of one kind overlapping the time range in sequence order, optionally
    /// limited to one instrument. Filtering in the block query avoids decoding every event type
    /// for every contract.
    /// </summary>
    public async IAsyncEnumerable<ReplayEvent> ReadKindAsync(ReplayEventKind kind, string? instrumentKey = null, DateTimeOffset? fromUtc = null, DateTimeOffset? toUtc = null, [EnumeratorCancellation] CancellationToken token = default)
    {
        // A block matches when its span [first_utc, last_utc] overlaps [from, to]. Shared blocks,
        // which have a null key, always pass the key test, so their events are filtered again one
        // by one below.
        using var command = Command("""
            SELECT data_sha256, data, raw_length, codec, layout, instrument_key IS NULL FROM replay_blocks
            WHERE kind = $kind AND (instrument_key IS NULL OR $key IS NULL OR instrument_key = $key)
              AND last_utc >= $from AND first_utc <= $to
            ORDER BY first_sequence
            """);
        command.Parameters.AddWithValue("$kind", (int)kind);
        // Stored keys are upper-cased, so the lookup key is upper-cased to match. DBNull makes
        // `$key IS NULL` true, which turns the key filter off.
        command.Parameters.AddWithValue("$key", instrumentKey?.ToUpperInvariant() ?? (object)DBNull.Value);
        // Missing bounds become the extremes of long, so the time test passes for every block.
        command.Parameters.AddWithValue("$from", fromUtc?.UtcTicks ?? long.MinValue);
        command.Parameters.AddWithValue("$to", toUtc?.UtcTicks ?? long.MaxValue);
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            IReadOnlyList<ReplayEvent> block;
            // Shared blocks hold several instruments and are requested again and again, so
            // they are decoded once and cached by their hash.
            if (reader.GetBoolean(5))
            {
                var sha = (byte[])reader.GetValue(0);
                // On a hit, the cached event list is reused without decompressing the block again.
                if (!SharedBlockCache.TryGet(sha, out block))
                {
                    block = DecodeBlock(reader);
                    SharedBlockCache.Add(sha, block);
                }
            }
            else block = DecodeBlock(reader);

            foreach (var item in block)
            {
                // Shared blocks carry other instruments, so each event is checked
                // case-insensitively, which matches the upper-cased stored key.
                if (instrumentKey is not null && !string.Equals(item.InstrumentKey, instrumentKey, StringComparison.OrdinalIgnoreCase)) continue;
                yield return item;
            }
        }
    }

    public async Task AppendAsync(IReadOnlyList<ReplayEvent> events, CancellationToken token)
    {
        // An empty batch writes nothing, not even a commit row.
        if (events.Count == 0) return;
        // If the journal ends at 100, the batch must run 101, 102, 103 and so on. Any gap, repeat
        // or reordering throws before anything is written.
        var expected = await MaxSequenceAsync(token) + 1;
        for (var i = 0; i < events.Count; i++)
            if (events[i].Sequence != expected + i) throw new InvalidOperationException("Market journal sequences must be contiguous.");

        var first = events[0].Sequence;
        var last = events[^1].Sequence;
        // first_sequence is the primary key, so inserting a second commit with the same starting
        // sequence fails.
        using (var command = Command("INSERT INTO replay_commits(first_sequence,last_sequence,row_count,last_available_utc) VALUES($first,$last,$count,$available)"))
        {
            command.Parameters.AddWithValue("$first", first);
            command.Parameters.AddWithValue("$last", last);
            command.Parameters.AddWithValue("$count", events.Count);
            // The time is converted to UTC and written in round-trip format for LastAvailableAsync
            // to parse.
            command.Parameters.AddWithValue("$available", events[^1].AvailableAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(token);
        }
        // Each block records the commit's first sequence, which ReadCommitAsync uses to gather all
        // blocks of that commit.
        foreach (var block in Group(events)) await WriteBlockAsync(first, block, token);
    }

    /// <summary>Empties the journal so a recording may restore a snapshot in its stead.</summary>
    public async Task DeleteAllAsync(CancellationToken token)
    {
        // Both tables are cleared in one command on the same transaction, so no orphan blocks
        // remain.
        using var command = Command("DELETE FROM replay_blocks; DELETE FROM replay_commits;");
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Buckets events by kind and upper-cased instrument, keeping each bucket in the batch's order,
    /// which is ascending sequence because AppendAsync requires contiguity.
    /// </summary>
    private static IEnumerable<List<ReplayEvent>> Group(IReadOnlyList<ReplayEvent> events)
    {
        var groups = new Dictionary<(ReplayEventKind Kind, string Key), List<ReplayEvent>>();
        foreach (var item in events)
        {
            var key = (item.Kind, item.InstrumentKey.ToUpperInvariant());
            if (!groups.TryGetValue(key, out var block)) groups[key] = block = [];
            block.Add(item);
        }

        // Instruments with only a few events share one block per kind; larger groups get
        // blocks of their own. Every block is bounded at MaxRowsPerBlock rows.
        var shared = new Dictionary<ReplayEventKind, List<ReplayEvent>>();
        foreach (var ((kind, _), block) in groups)
        {
            // For example, 10 quotes for A and 5 for B share one quote block, while 50 quotes for
            // C get a block of their own.
            if (block.Count < SharedBlockThreshold)
            {
                if (!shared.TryGetValue(kind, out var common)) shared[kind] = common = [];
                common.AddRange(block);
                continue;
            }
            // Large groups are cut into consecutive slices of at most MaxRowsPerBlock rows.
            for (var i = 0; i < block.Count; i += MaxRowsPerBlock) yield return block.GetRange(i, Math.Min(MaxRowsPerBlock, block.Count - i));
        }
        foreach (var block in shared.Values)
        {
            // A shared list is built group after group, so it is sorted back into sequence order
            // before slicing.
            block.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            for (var i = 0; i < block.Count; i += MaxRowsPerBlock) yield return block.GetRange(i, Math.Min(MaxRowsPerBlock, block.Count - i));
        }
    }

    private async Task WriteBlockAsync(long commitFirst, List<ReplayEvent> block, CancellationToken token)
    {
        // The hash is taken over the compressed bytes, so DecodeBlock can verify them before
        // decompressing.
        var raw = MarketEventBlockCodec.Encode(block);
        var compressed = MarketEventBlockCodec.Compress(raw, MarketEventBlockCodec.DefaultCompressionLevel);
        // A block with exactly one distinct instrument stores it upper-cased. Any mix stores null,
        // which ReadKindAsync treats as shared.
        var keys = block.Select(item => item.InstrumentKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Market-time ticks give the block's time span for ReadKindAsync's range filter.
        var ticks = block.Select(MarketTime).ToArray();
        const string insert = """
            INSERT INTO replay_blocks(commit_first,kind,instrument_key,first_sequence,last_sequence,row_count,first_utc,last_utc,layout,codec,raw_length,data_sha256,data)
            VALUES($commit,$kind,$key,$first,$last,$count,$from,$to,$layout,$codec,$raw,$sha,$data)
            """;
        using var command = Command(insert);
        command.Parameters.AddWithValue("$commit", commitFirst);
        command.Parameters.AddWithValue("$kind", (int)block[0].Kind);
        command.Parameters.AddWithValue("$key", keys.Length == 1 ? keys[0].ToUpperInvariant() : DBNull.Value);
        command.Parameters.AddWithValue("$first", block.Min(item => item.Sequence));
        command.Parameters.AddWithValue("$last", block.Max(item => item.Sequence));
        command.Parameters.AddWithValue("$count", block.Count);
        command.Parameters.AddWithValue("$from", ticks.Min());
        command.Parameters.AddWithValue("$to", ticks.Max());
        command.Parameters.AddWithValue("$layout", MarketEventBlockCodec.Layout);
        command.Parameters.AddWithValue("$codec", MarketEventBlockCodec.ZstandardCodec);
        // The uncompressed length is passed back to Decompress when the block is read.
        command.Parameters.AddWithValue("$raw", raw.Length);
        command.Parameters.AddWithValue("$sha", SHA256.HashData(compressed));
        command.Parameters.AddWithValue("$data", compressed);
        await command.ExecuteNonQueryAsync(token);
    }

    private async Task<List<ReplayEvent>> ReadCommitAsync(long commitFirst, CancellationToken token)
    {
        var events = new List<ReplayEvent>();
        // The blocks of one commit come back in no set order.
        using (var command = Command("SELECT data_sha256, data, raw_length, codec, layout FROM replay_blocks WHERE commit_first = $commit"))
        {
            command.Parameters.AddWithValue("$commit", commitFirst);
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                events.AddRange(DecodeBlock(reader));
            }
        }
        // Events are sorted by sequence because blocks and shared groups interleave. Two equal
        // neighbours mean the same sequence was stored twice, which is refused.
        events.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
        for (var i = 1; i < events.Count; i++)
            if (events[i].Sequence == events[i - 1].Sequence) throw new InvalidDataException("A market journal sequence is recorded twice.");
        return events;
    }

    private static List<ReplayEvent> DecodeBlock(SqliteDataReader reader)
    {
        // Expects the columns in the order hash, data, raw length, codec, layout, as both callers
        // select them.
        var sha = (byte[])reader.GetValue(0);
        var compressed = (byte[])reader.GetValue(1);
        // Only codec 1 with layout 1 is understood; anything else is refused.
        if (reader.GetInt32(3) != MarketEventBlockCodec.ZstandardCodec || reader.GetInt32(4) != MarketEventBlockCodec.Layout) throw new InvalidDataException("Unsupported market block format.");
        // A hash mismatch throws before the bytes are decompressed or decoded.
        if (!SHA256.HashData(compressed).AsSpan().SequenceEqual(sha)) throw new InvalidDataException("A market block is corrupted.");
        return MarketEventBlockCodec.Decode(MarketEventBlockCodec.Decompress(compressed, reader.GetInt32(2)));
    }

    /// <summary>The UTC ticks of an event's market timestamp, falling back to its availability time.</summary>
    internal static long MarketTime(ReplayEvent item) => (item.Quote?.TimestampUtc ?? item.Bar?.TimestampUtc ?? item.Trade?.TimestampUtc ?? item.Depth?.TimestampUtc ?? item.HistoricalBar?.TimestampUtc ?? item.DailyBar?.TimestampUtc ?? item.AvailableAtUtc).UtcTicks;

    /// <summary>
    /// Every statement joins the stored transaction, so reads see writes made earlier in it.
    /// </summary>
    private SqliteCommand Command(string sql) => new(sql, connection, transaction);
}
