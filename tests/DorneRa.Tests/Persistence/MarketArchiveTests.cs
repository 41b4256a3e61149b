/*
 * Tests for the daily SQLite market archive, the replay journal that reads and rewrites its day
 * files, and the block codec that packs replay events. Each test gets its own temporary root,
 * removed on dispose. AppendAsync writes a bar, the same bar again and a quote; the first test
 * reads them back and checks which day file a time lands in, the second replays that file and
 * appends recovered events through the journal, and the third round-trips 200 events through
 * encoding and compression.
 */
using System.Text.Json;
using DorneRa.Domain;
using DorneRa.Persistence;
using DorneRa.Persistence.MarketStore;

namespace DorneRa.Tests.Persistence;

public sealed class MarketArchiveTests : IDisposable
{
    private static readonly DateTimeOffset At = new(2026, 3, 2, 14, 30, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds one instance per test, so each test writes under its own new temporary
    /// directory and never sees another test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dornera-archive-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static RealtimeBarSnapshot Bar(DateTimeOffset time) => new()
    {
        InstrumentKey = "IB:1", TimestampUtc = time, Open = 10.5m, High = 11m, Low = 10m, Close = 10.75m, Wap = 10.6m, Volume = 300, TradeCount = 12
    };

    private static QuoteTick Quote(DateTimeOffset time) => new()
    {
        InstrumentKey = "IB:1", TimestampUtc = time, Bid = 10.7m, Ask = 10.8m, BidSize = 3, AskSize = 4, Last = 10.75m, LastSize = 1
    };

    /// <summary>A bar, the same bar resent, then a quote, each received when it was stamped.</summary>
    private static async Task AppendAsync(DailySqliteMarketDataArchiveStore store)
    {
        await store.AppendBatchAsync([MarketDataArchiveRecord.FromRealtimeBar(Bar(At)) with { ReceivedAtUtc = At.AddSeconds(5) }]);
        // Sending the identical bar a second time lets the read-back assert that a resent bar is
        // stored only once.
        await store.AppendBatchAsync([MarketDataArchiveRecord.FromRealtimeBar(Bar(At)) with { ReceivedAtUtc = At.AddSeconds(5) }]);
        await store.AppendBatchAsync([MarketDataArchiveRecord.FromQuote(Quote(At.AddSeconds(6))) with { ReceivedAtUtc = At.AddSeconds(6) }]);
    }

    [Fact]
    public async Task Appended_bars_and_quotes_read_back_from_the_day_file_named_in_the_archive_zone()
    {
        var store = new DailySqliteMarketDataArchiveStore(_root, "UTC");
        await AppendAsync(store);
        var day = DateOnly.FromDateTime(At.UtcDateTime);

        // The key is asked for in lower case while the bar was stored as "IB:1", yet exactly one
        // bar must come back, so the lookup is expected to ignore case.
        var bars = await store.ReadRealtimeBarsAsync(day, "ib:1").ToListAsync();
        Assert.Equal(Bar(At), Assert.Single(bars));
        Assert.Equal(Quote(At.AddSeconds(6)), Assert.Single(await store.ReadQuotesAsync(day, "IB:1").ToListAsync()));
        // The only bar is stamped at At, so a lower bound one minute later must leave nothing.
        Assert.Empty(await store.ReadRealtimeBarsAsync(day, "IB:1", At.AddMinutes(1)).ToListAsync());

        // The day of a file is its date in the archive zone: 02:00 UTC is still the 1st in New York,
        // for the bar tables (bar time) and the journal (reception time) alike.
        var newYork = new DailySqliteMarketDataArchiveStore(Path.Combine(_root, "ny"), "America/New_York");
        var night = new DateTimeOffset(2026, 3, 2, 2, 0, 0, TimeSpan.Zero);
        await newYork.AppendBatchAsync([MarketDataArchiveRecord.FromRealtimeBar(Bar(night)) with { ReceivedAtUtc = night }]);
        // 02:00 UTC on 2 March 2026 is 21:00 on 1 March in New York (UTC-5 before the clocks
        // change), so the file is named for the 1st.
        Assert.Equal(Path.Combine(_root, "ny", "market", "2026-03-01.sqlite"), newYork.GetArchivePath(night));
        // Bar time and reception time are the same instant here, so both land in one file and a
        // second file would mean the two were dated differently.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "ny", "market"), "*.sqlite"));
        Assert.Single(await newYork.ReadRealtimeBarsAsync(new DateOnly(2026, 3, 1), "IB:1").ToListAsync());
    }

    [Fact]
    public async Task A_replacing_append_keeps_the_instrument_definition()
    {
        var store = new DailySqliteMarketDataArchiveStore(_root, "UTC");
        var instrument = new ResolvedInstrument { ConId = 1, PersistenceKey = "IB:1", Symbol = "AIR", DisplaySymbol = "AIR", SecurityType = "STK", Exchange = "SBF", Currency = "EUR" };
        await store.AppendBatchAsync([MarketDataArchiveRecord.FromInstrument(instrument, new QuotePreferences()) with { ReceivedAtUtc = At }]);
        await AppendAsync(store);
        var path = store.GetArchivePath(At);
        var journal = new SqliteReplayJournal(Path.GetDirectoryName(path)!);
        var events = await journal.ReadAsync(await journal.InspectAsync(path)).ToListAsync();

        // The instrument's events are replaced by the recovered ones, its definition first.
        var result = await journal.AppendRecoveredAsync(path, events[0].Definition!, events, replaceExistingInstrumentData: true);
        Assert.Equal(new(2, 1, true), result);
        var replaced = await journal.ReadAsync(await journal.InspectAsync(path)).ToListAsync();
        Assert.Equal([ReplayEventKind.Instrument, ReplayEventKind.RealtimeBar, ReplayEventKind.Quote], replaced.Select(item => item.Kind));

        // Two quotes stamped alike are appended in the order they were recovered.
        var first = events[0] with { Kind = ReplayEventKind.Quote, Definition = null, Quote = Quote(At.AddSeconds(7)) };
        // Without the replace flag the recovered events go after the existing ones; the two quotes
        // differ only in Bid (10.7 then 10.6), which makes their order visible in the read-back.
        await journal.AppendRecoveredAsync(path, events[0].Definition!, [first, first with { Quote = first.Quote! with { Bid = 10.6m } }]);
        var appended = await journal.ReadAsync(await journal.InspectAsync(path)).ToListAsync();
        Assert.Equal([10.7m, 10.6m], appended.TakeLast(2).Select(item => item.Quote!.Bid));
    }

    [Fact]
    public void The_block_codec_round_trips_events_through_zstd_and_rejects_trailing_bytes()
    {
        // Odd sequences are bars with Volume set to the sequence, even ones quotes whose Bid grows
        // by a hundredth each, e.g. sequence 2 gives 10.02; the repeated fields make the raw block
        // compressible.
        var events = Enumerable.Range(1, 200).Select(i => new ReplayEvent
        {
            Sequence = i,
            Kind = i % 2 == 0 ? ReplayEventKind.Quote : ReplayEventKind.RealtimeBar,
            InstrumentKey = "IB:1",
            AvailableAtUtc = At.AddSeconds(i),
            Quote = i % 2 == 0 ? Quote(At.AddSeconds(i)) with { Bid = 10m + i / 100m } : null,
            Bar = i % 2 == 0 ? null : Bar(At.AddSeconds(i)) with { Volume = i }
        }).ToList();

        var raw = MarketEventBlockCodec.Encode(events);
        var compressed = MarketEventBlockCodec.Compress(raw);
        Assert.True(compressed.Length < raw.Length);
        var decoded = MarketEventBlockCodec.Decode(MarketEventBlockCodec.Decompress(compressed, raw.Length));
        // Comparing the JSON of both lists checks every field of every event, including the nested
        // quote and bar.
        Assert.Equal(JsonSerializer.Serialize(events), JsonSerializer.Serialize(decoded));

        // A valid block followed by a single stray zero byte must be refused rather than decoded.
        Assert.Throws<InvalidDataException>(() => MarketEventBlockCodec.Decode([.. raw, 0]));
        // Claiming one more decompressed byte than the block really holds must also be refused.
        Assert.Throws<InvalidDataException>(() => MarketEventBlockCodec.Decompress(compressed, raw.Length + 1));
    }
}
