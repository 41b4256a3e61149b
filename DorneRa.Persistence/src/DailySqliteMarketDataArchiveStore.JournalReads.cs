/*
 * Reads archived replay events for one market date from every SQLite journal file in the journal
 * directory and returns them in one merged, time-ordered stream. The requested UTC window is
 * clipped to the archive-zone day. Each file is opened read-only and read per kind, and matching
 * events are buffered. They are then sorted by market time, then file order, then sequence. Depth
 * reads reuse this path for depth events only and return levels sorted by position.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Runtime.CompilerServices;

namespace DorneRa.Persistence;

public sealed partial class DailySqliteMarketDataArchiveStore : IMarketDataArchiveStore, IMarketDataArchiveReader, ICommittedMarketSource, IPrimedCommittedMarketSource
{
    public async IAsyncEnumerable<ReplayEvent> ReadJournalAsync(
        IEnumerable<ReplayEventKind> kinds,
        DateOnly marketDate,
        string? instrumentKey,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        bool includeContext,
        [EnumeratorCancellation] CancellationToken token)
    {
        if (!Directory.Exists(JournalDirectory))
            yield break;
        var localStart = marketDate.ToDateTime(TimeOnly.MinValue);
        var localEnd = marketDate.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Local midnight is converted with the archive zone's offset at that instant; at UTC+2,
        // midnight becomes 22:00 UTC of the previous day.
        var dayStart = new DateTimeOffset(localStart, _archiveTimeZone.GetUtcOffset(localStart)).ToUniversalTime();
        var dayEnd = new DateTimeOffset(localEnd, _archiveTimeZone.GetUtcOffset(localEnd)).ToUniversalTime();
        // The caller's bounds can only narrow the day, never widen it.
        var start = fromUtc is { } requestedFrom && requestedFrom > dayStart ? requestedFrom : dayStart;
        var end = toUtc is { } requestedTo && requestedTo < dayEnd ? requestedTo : dayEnd;
        if (end < start)
            yield break;
        var instrument = NormalizeInstrumentKey(instrumentKey);
        // All matches are buffered, so nothing is yielded until every file has been read.
        var rows = new List<(DateTimeOffset Time, int File, long Sequence, ReplayEvent Event)>();
        var fileIndex = 0;
        foreach (var path in Directory.GetFiles(JournalDirectory, "*.sqlite").Order(StringComparer.Ordinal))
        {
            // The counter follows ordinal path order and also advances for skipped files; it only
            // breaks ties between equal times.
            fileIndex++;
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            await connection.OpenAsync(token);
            using var transaction = connection.BeginTransaction(true);
            // Files without the journal format are skipped rather than failing the whole read.
            if (!await SqliteReplayJournal.HasFormatAsync(connection, transaction, token)) continue;
            await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
            var blocks = new ReplayBlockStore(connection, transaction);
            foreach (var kind in kinds)
            {
                await foreach (var envelope in blocks.ReadKindAsync(kind, instrument, start, end, token))
                {
                    if (envelope.IsContext && !includeContext) continue;
                    var time = new DateTimeOffset(ReplayBlockStore.MarketTime(envelope), TimeSpan.Zero);
                    // The window is inclusive at end, but the extra check drops events exactly at
                    // next midnight even when end equals dayEnd.
                    if (time < start || time > end || time >= dayEnd) continue;
                    rows.Add((time, fileIndex, envelope.Sequence, envelope));
                }
            }
        }
        foreach (var row in rows.OrderBy(e => e.Time).ThenBy(e => e.File).ThenBy(e => e.Sequence))
            yield return row.Event;
    }

    public async IAsyncEnumerable<MarketDepthSnapshot> ReadDepthAsync(
        DateOnly marketDate,
        string? instrumentKey,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        [EnumeratorCancellation] CancellationToken token)
    {
        await foreach (var replayEvent in ReadJournalAsync([ReplayEventKind.MarketDepth], marketDate, instrumentKey, fromUtc, toUtc, false, token))
            if (replayEvent.Depth is { } depth)
                yield return depth with { Levels = depth.Levels.OrderBy(level => level.Position).ToArray() };
    }
}
