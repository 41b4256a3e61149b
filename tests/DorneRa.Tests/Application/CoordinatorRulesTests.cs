/*
 * Exercises three coordinators through their public calls. InstrumentRuntimeCoordinator takes
 * quotes, five-second bars and trade prints for a registered instrument and exposes a state
 * snapshot with indicators and feed status. DiagnosticsCoordinator buffers and streams diagnostic
 * events, and RelativeStrengthCoordinator rebases a source and its benchmark at an anchor minute.
 * Each runtime test calls EnsureInstrument first, because updates are keyed by the instrument's
 * StableKey. A settable Clock supplies the current time, so tests can reject future data and later
 * advance time to make a feed stale.
 */
using DorneRa.Application.Coordinators;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Tests.Application;

public sealed class CoordinatorRulesTests
{
    /// <summary>
    /// Returns whatever Now holds, so a test moves time by assigning it rather than by waiting.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// 17:00 UTC is noon in New York in January, the time zone of the test stock.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 1, 15, 17, 0, 0, TimeSpan.Zero);

    private static ResolvedInstrument Stock(string symbol) => new()
    {
        ConId = 1, Symbol = symbol, DisplaySymbol = symbol, SecurityType = "STK", Currency = "USD",
        Exchange = "SMART", PrimaryExchange = "NASDAQ", TimeZoneId = "America/New_York"
    };

    private static RealtimeBarSnapshot Bar(string key, DateTimeOffset at, decimal close, long volume) => new()
    {
        InstrumentKey = key, TimestampUtc = at, Source = MarketTradeSource.Last,
        Open = close, High = close, Low = close, Close = close, Volume = volume
    };

    [Fact]
    public void Runtime_applies_quotes_and_live_bars_and_queues_a_missing_previous_close()
    {
        var clock = new Clock(Noon);
        var runtime = new InstrumentRuntimeCoordinator(clock);
        var instrument = Stock("AAPL");
        var key = instrument.StableKey;
        runtime.EnsureInstrument(instrument, QuotePreferences.CreateDefault(key), subscribed: true);

        // This quote is five seconds ahead of the clock and is not applied, so Last keeps its
        // default of 0.
        runtime.ApplyQuote(new QuoteTick { InstrumentKey = key, TimestampUtc = Noon.AddSeconds(5), Bid = 99m, Ask = 101m, Last = 100m });
        Assert.Equal(0m, runtime.GetState(key)!.Quote.Last);

        // With a 99.9 bid and a 100.1 ask the spread is 0.2 points, which is 0.2 percent of a
        // price of 100.
        runtime.ApplyQuote(new QuoteTick { InstrumentKey = key, TimestampUtc = Noon, Bid = 99.9m, Ask = 100.1m, Last = 100m });
        var quoted = runtime.GetState(key)!;
        Assert.Equal(0.2m, quoted.Indicators.SpreadPoints);
        Assert.Equal(0.2m, quoted.Indicators.SpreadPercent);
        Assert.Equal(InstrumentFeedStateKind.Live, quoted.QuoteStatus.State);
        // The quote carries no PreviousClose, and exactly one daily-bar backfill request for this
        // instrument is expected.
        var request = Assert.Single(runtime.DailyBarBackfillQueue.SnapshotPending());
        Assert.Equal(key, request.InstrumentKey);

        // Bars arrive out of order and the last one is five seconds in the future. Only the three
        // past bars are kept, newest first.
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(-15), 100m, 100));
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(-5), 100.5m, 300));
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(-10), 100.2m, 100));
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(5), 101m, 100));
        var barred = runtime.GetState(key)!;
        Assert.Equal([Noon.AddSeconds(-5), Noon.AddSeconds(-10), Noon.AddSeconds(-15)], barred.Bars.Select(bar => bar.TimestampUtc));
        // The expected rate of 3 matches the newest bar's volume of 300 against 100 on each
        // earlier bar.
        Assert.Equal(3m, barred.Indicators.VolumeRate);
        Assert.Equal(InstrumentFeedStateKind.Live, barred.BarsStatus.State);

        // One minute after the last data, with a 30-second limit, the instrument is marked stale.
        // Once it is unsubscribed, the same check leaves it not stale.
        clock.Now = Noon.AddMinutes(1);
        runtime.MarkStale(TimeSpan.FromSeconds(30));
        Assert.True(runtime.GetState(key)!.IsStale);
        runtime.MarkUnsubscribed(key, "test");
        runtime.MarkStale(TimeSpan.FromSeconds(30));
        Assert.False(runtime.GetState(key)!.IsStale);

        // With market data disabled, an applied quote queues no daily-bar backfill.
        var replayOnly = new InstrumentRuntimeCoordinator(clock, accountSnapshotsEnabled: false, marketDataEnabled: false);
        replayOnly.EnsureInstrument(instrument, QuotePreferences.CreateDefault(key), subscribed: true);
        replayOnly.ApplyQuote(new QuoteTick { InstrumentKey = key, TimestampUtc = clock.Now, Bid = 99m, Ask = 101m, Last = 100m });
        Assert.Empty(replayOnly.DailyBarBackfillQueue.SnapshotPending());
    }

    [Fact]
    public void Runtime_tape_keeps_eligible_prints_routes_others_and_lets_a_corroborated_print_replace_its_second()
    {
        var runtime = new InstrumentRuntimeCoordinator(new Clock(Noon));
        var instrument = Stock("MSFT");
        var key = instrument.StableKey;
        runtime.EnsureInstrument(instrument, QuotePreferences.CreateDefault(key), subscribed: true);
        // Every print has the same timestamp, 200 ms before the clock, so all of them fall in one
        // second.
        TradePrint Print(MarketTradeSource source, decimal price) => new()
        {
            InstrumentKey = key, TimestampUtc = Noon.AddMilliseconds(-200), Price = price, Size = 10,
            Exchange = "NASDAQ", SpecialConditions = "", Source = source, RtVolumeObservation = RtVolumeObservationKind.Incremental
        };

        // A Last print goes to the tape, while an RtVolume print in the same second is routed to
        // OtherOperations.
        runtime.ApplyTradePrint(Print(MarketTradeSource.Last, 100m));
        runtime.ApplyTradePrint(Print(MarketTradeSource.RtVolume, 100.01m));
        var state = runtime.GetState(key)!;
        Assert.Equal(100m, Assert.Single(state.Tape).Price);
        Assert.Equal(100.01m, Assert.Single(state.OtherOperations).Price);
        Assert.Equal(InstrumentFeedStateKind.Live, state.TapeStatus.State);

        // An RtTradeVolume print replaces the Last print of its second. A later Last print in that
        // second does not displace it, so the tape still holds one entry.
        runtime.ApplyTradePrint(Print(MarketTradeSource.RtTradeVolume, 100.02m));
        runtime.ApplyTradePrint(Print(MarketTradeSource.Last, 100.03m));
        var corroborated = Assert.Single(runtime.GetState(key)!.Tape);
        Assert.Equal(MarketTradeSource.RtTradeVolume, corroborated.Source);
        Assert.Equal(100.02m, corroborated.Price);
    }

    [Fact]
    public void Runtime_raises_the_tape_revision_when_a_live_bar_crosses_its_threshold_and_the_observer_reports_it()
    {
        var runtime = new InstrumentRuntimeCoordinator(new Clock(Noon));
        var instrument = Stock("MSFT");
        var key = instrument.StableKey;
        var preferences = QuotePreferences.CreateDefault(key);
        // Enables tape events with a threshold of 500.
        runtime.EnsureInstrument(instrument, preferences with
        {
            Triggers = preferences.Triggers with { TapeTransactionEventEnabled = true, TapeTransactionEventValue = 500 }
        }, subscribed: true);
        var observer = new MarketAnalysisObserver();
        // The first bar's volume of 100 is under 500, so the observer reports nothing.
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(-10), 100m, 100));
        Assert.Empty(observer.Observe(runtime.GetState(key)!, Noon));

        // The second bar's volume of 800 is above 500 and raises the revision to 1. The observer
        // reports one TapeEvent, and observing the same revision again reports nothing.
        runtime.ApplyRealtimeBar(Bar(key, Noon.AddSeconds(-5), 100.5m, 800));
        var state = runtime.GetState(key)!;
        Assert.Equal(1, state.Indicators.TapeEventRevision);
        Assert.Equal(MarketAnalysisKind.TapeEvent, Assert.Single(observer.Observe(state, Noon)).Kind);
        Assert.Empty(observer.Observe(state, Noon.AddSeconds(1)));
    }

    [Fact]
    public async Task Diagnostics_buffer_keeps_the_newest_entries_newest_first_and_streams_each_entry()
    {
        // Sixty events are recorded with even indexes placed after Noon and odd ones before it, so
        // recording order and time order differ.
        var diagnostics = new DiagnosticsCoordinator(new CompositeDiagnosticsStore(), bufferSize: 10);
        for (var index = 0; index < 60; index++)
            await diagnostics.RecordAsync(new IBrokerDiagnosticsEvent { TimestampUtc = Noon.AddSeconds(index % 2 == 0 ? index : -index), Message = index.ToString() });

        // 50 of the 60 entries are kept, ordered by timestamp descending. Entry 58 is the latest,
        // and 59, at Noon minus 59 s, is among the dropped oldest.
        var buffered = diagnostics.Snapshot();
        Assert.Equal(50, buffered.Count);
        Assert.Equal("58", buffered[0].Message);
        Assert.Equal(buffered.OrderByDescending(entry => entry.TimestampUtc), buffered);
        Assert.DoesNotContain(buffered, entry => entry.Message == "59");

        // The stream starts with entry 0, the first one recorded, not with the newest.
        await using var reader = diagnostics.ReadAsync().GetAsyncEnumerator();
        Assert.True(await reader.MoveNextAsync());
        Assert.Equal("0", reader.Current.Message);
    }

    [Fact]
    public void Relative_strength_requests_missing_anchors_then_rebases_both_series_at_the_anchor_minute()
    {
        // 08:00:55 in Paris is the futures anchor; on 15 January Paris is UTC+1.
        var now = new DateTimeOffset(2026, 1, 15, 7, 3, 0, TimeSpan.Zero);
        // The clock reads 08:03 Paris time, three minutes past the anchor minute.
        var coordinator = new RelativeStrengthCoordinator(utcNow: () => now);
        var source = new ResolvedInstrument { PersistenceKey = "FCE", DisplaySymbol = "FCE", SecurityType = "FUT", Currency = "EUR" };
        var benchmark = new ResolvedInstrument { PersistenceKey = "YM", DisplaySymbol = "YM", SecurityType = "FUT", Currency = "USD" };
        coordinator.EnsureInstrument(source);
        coordinator.EnsureInstrument(benchmark);
        coordinator.SetBenchmarks([new BenchmarkRelation { SourceInstrumentKey = "FCE", BenchmarkInstrumentKey = "YM" }]);
        var sourceState = new InstrumentRuntimeState { Instrument = source };

        // With no bars yet, the reading is unavailable and an anchor backfill is queued for both
        // source and benchmark. The keys are sorted because their queue order is not part of the
        // check.
        var missing = coordinator.Compute(sourceState);
        Assert.False(missing.IsAvailable);
        Assert.Equal(["FCE", "YM"], coordinator.AnchorBackfillQueue.SnapshotPending().Select(request => request.InstrumentKey).Order());

        var anchor = new DateTimeOffset(2026, 1, 15, 7, 0, 55, TimeSpan.Zero);
        // The YM bar five minutes after now is in the future and plays no part in the reading, as
        // the 100.5 benchmark value shows.
        coordinator.ApplyRealtimeBars([Bar("FCE", anchor, 100m, 1), Bar("FCE", anchor.AddMinutes(1), 102m, 1),
            Bar("YM", anchor, 200m, 1), Bar("YM", anchor.AddMinutes(1), 201m, 1), Bar("YM", now.AddMinutes(5), 300m, 1)]);
        var reading = coordinator.Compute(sourceState);

        // FCE going from 100 to 102 gives 102 on base 100, and YM going from 200 to 201 gives
        // 100.5. The delta is therefore 0 at the anchor and 1.5 one minute later.
        Assert.True(reading.IsAvailable);
        Assert.Equal("fce-ym-0800", reading.Anchor.Id);
        Assert.Equal([0m, 1.5m], reading.Points.Select(point => point.Delta));
        Assert.Equal(102m, reading.SourceBase100);
        Assert.Equal(100.5m, reading.BenchmarkBase100);
        Assert.True(reading.IsDeltaHigh);
    }
}
