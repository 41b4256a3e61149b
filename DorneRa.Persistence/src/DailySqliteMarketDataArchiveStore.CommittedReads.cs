using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed partial class DailySqliteMarketDataArchiveStore :
    IMarketDataArchiveStore,
    IMarketDataArchiveReader,
    ICommittedMarketSource,
    IPrimedCommittedMarketSource
{
    private async IAsyncEnumerable<TradePrint> ReadJournalTradesAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        await foreach (var entry in ReadJournalAsync(
            TradeKinds,
            marketDate,
            NormalizeInstrumentKey(instrumentKey),
            fromUtc,
            toUtc,
            includeContext: false,
            token).ConfigureAwait(false))
        {
            // Trade kinds may also produce entries without a trade; those are skipped.
            if (entry.Trade is not null)
                yield return entry.Trade;
        }
    }

    /// <summary>
    /// Every <c>.sqlite</c> in <paramref name="directory"/>; when present, require a complete v1+
    /// format marker or fail — never pass through raw <c>blocks.jsonl</c>.
    /// </summary>
    public async IAsyncEnumerable<TradePrint> ReadTradeFilesAsync(
        string directory,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        if (!Directory.Exists(directory))
            yield break;

        // Sorted by path so files are read in a stable order.
        foreach (var file in Directory.EnumerateFiles(directory, "*.sqlite").OrderBy(path => path))
        {
            await foreach (var entry in ReadRecordingFileAsync(
                file,
                TradeKinds,
                instrumentKey: null,
                fromUtc,
                toUtc,
                includeContext: true,
                ReplayJournal.DefaultFormat + 1,
                token).ConfigureAwait(false))
            {
                if (entry.Trade is not null)
                    yield return entry.Trade;
            }
        }
    }

    /// <summary>
    /// One recording file, read whole: a file without its format row, or of a format below
    /// minimumFormat, fails. Context rows are kept only when includeContext is set.
    /// </summary>
    private static async IAsyncEnumerable<ReplayEvent> ReadRecordingFileAsync(
        string path,
        IEnumerable<ReplayEventKind> kinds,
        string? instrumentKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        bool includeContext,
        int minimumFormat,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        // The only format read is ReplayBlockStore.FormatVersion, which RequireFormatAsync checks.
        if (ReplayBlockStore.FormatVersion < minimumFormat)
            throw new InvalidDataException("Unsupported market recording format.");
        var entries = new List<ReplayEvent>();
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString()))
        {
            await connection.OpenAsync(token);
            using var transaction = connection.BeginTransaction(deferred: true);
            await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
            var store = new ReplayBlockStore(connection, transaction);
            foreach (var kind in kinds)
                await foreach (var entry in store.ReadKindAsync(kind, instrumentKey, fromUtc, toUtc, token))
                {
                    // Blocks overlap the range; each entry's own market time is checked again.
                    var time = new DateTimeOffset(ReplayBlockStore.MarketTime(entry), TimeSpan.Zero);
                    if ((includeContext || !entry.IsContext) && time >= fromUtc && time <= toUtc)
                        entries.Add(entry);
                }
        }

        // Entries are yielded after the file is closed, in recorded order.
        foreach (var entry in entries.OrderBy(entry => entry.Sequence))
            yield return entry;
    }

    // Committed-delivery reads: one code path with the journal store, scoped to this daily
    // store's day/instrument/range with fixed kinds. ICommittedMarketSource itself only streams
    // (SubscribeCommittedAsync); named differently from the daily-semantics methods above to keep
    // the daily contract untouched.
    public IAsyncEnumerable<QuoteTick> ReadCommittedQuoteTicksAsync(
        string instrumentKey, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken token) =>
        ReadJournalQuotesAsync(
            MarketDateFor(fromUtc), NormalizeInstrumentKey(instrumentKey), fromUtc, toUtc, token);

    private async IAsyncEnumerable<QuoteTick> ReadJournalQuotesAsync(
        DateOnly marketDate, string instrumentKey, DateTimeOffset? fromUtc, DateTimeOffset? toUtc,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        await foreach (var entry in ReadJournalAsync(
            [ReplayEventKind.Quote],
            marketDate, NormalizeInstrumentKey(instrumentKey),
            fromUtc, toUtc, includeContext: false, token))
        {
            // Keeps only entries that carry a quote.
            if (entry.Quote is { } quote) yield return quote;
        }
    }

    /// <summary>
    /// The market date comes from fromUtc, so a range that crosses midnight reads only the first
    /// day's file.
    /// </summary>
    public IAsyncEnumerable<TradePrint> ReadCommittedTradePrintsAsync(
        string instrumentKey, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken token) =>
        ReadJournalTradesAsync(
            MarketDateFor(fromUtc), NormalizeInstrumentKey(instrumentKey), fromUtc, toUtc, token);

    public IAsyncEnumerable<MarketDepthSnapshot> ReadCommittedDepthBooksAsync(
        string instrumentKey, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken token) =>
        ReadDepthAsync(
            MarketDateFor(fromUtc), NormalizeInstrumentKey(instrumentKey), fromUtc, toUtc, token);

    public IAsyncEnumerable<RealtimeBarSnapshot> ReadCommittedBarsAsync(
        string instrumentKey, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken token) =>
        ReadBarsForUtcDateAsync(
            MarketDateFor(fromUtc), NormalizeInstrumentKey(instrumentKey), fromUtc, toUtc, token);

    // Bars of one day file, one per timestamp (the better-quality bar wins), in time order.
    private async IAsyncEnumerable<RealtimeBarSnapshot> ReadBarsForUtcDateAsync(
        DateOnly utcDate,
        string instrumentKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        // One file per archive day, named by date, e.g. 2024-03-05 maps to "2024-03-05.sqlite"; a
        // missing day yields nothing rather than failing.
        var path = GetArchivePath(utcDate);
        if (!File.Exists(path))
            yield break;

        // Keyed by bar timestamp so duplicates across kinds collapse to one entry and the final
        // output comes out in ascending time order.
        var bars = new SortedDictionary<DateTimeOffset, RealtimeBarSnapshot>();
        // Opened read-only and unpooled so the archive file is not written to and no pooled handle
        // keeps it open after the read.
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString()))
        {
            await connection.OpenAsync(token);
            // A deferred transaction gives the format check and all kind reads one consistent
            // snapshot of the file.
            using var transaction = connection.BeginTransaction(deferred: true);
            if (!await SqliteReplayJournal.HasFormatAsync(connection, transaction, token)) yield break;
            // Runs before any block is read so a file in an unexpected format fails instead of
            // being misread.
            await SqliteReplayJournal.RequireFormatAsync(connection, transaction, token);
            var store = new ReplayBlockStore(connection, transaction);
            // Historical bars are read first, so a realtime bar at the same timestamp replaces one
            // only when ShouldReplace prefers it.
            foreach (var kind in new[] { ReplayEventKind.HistoricalRealtimeBar, ReplayEventKind.RealtimeBar })
            {
                await foreach (var entry in store.ReadKindAsync(
                    kind, NormalizeInstrumentKey(instrumentKey), fromUtc, toUtc, token))
                {
                    // Only context entries that carry a bar count; other entries of these kinds
                    // are skipped.
                    if (!entry.IsContext || entry.Bar is not { } bar)
                        continue;
                    // The store query is ranged, but the bar's own timestamp is checked again so
                    // only bars inside the inclusive range are kept.
                    if (bar.TimestampUtc < fromUtc || bar.TimestampUtc > toUtc)
                        continue;
                    if (!bars.TryGetValue(bar.TimestampUtc, out var existing)
                        || MarketBarQuality.ShouldReplace(existing, bar))
                        bars[bar.TimestampUtc] = bar;
                }
            }
        }

        // Bars are yielded only after the connection is disposed, so a slow consumer never holds
        // the file open.
        foreach (var bar in bars.Values)
            yield return bar;
    }
}
