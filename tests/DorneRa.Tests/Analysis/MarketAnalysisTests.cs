/*
 * Exercises the market analysis layer on in-memory quote states: the scan snapshot, the daily
 * session analysis, the base-100 relative-strength readout with its CSV export, and the
 * opportunity engine fed by replay events. Stock and Live build the fixtures, and AudioCueTests
 * uses them too. Every test derives states with record with-expressions and asserts only on
 * computed results.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Tests.Analysis;

public sealed class MarketAnalysisTests
{
    // Tuesday 15 December 2026, 11:00 in Paris.
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The hours strings cover only 15 December, 09:00 to 17:30 local time, so Now (11:00 in Paris)
    /// falls inside the session.
    /// </summary>
    internal static ResolvedInstrument Stock(string symbol, string currency = "EUR", string industry = "Banks") => new()
    {
        SecurityType = "STK", Symbol = symbol, DisplaySymbol = symbol, Currency = currency, Exchange = "SBF",
        TimeZoneId = "Europe/Paris", Industry = industry,
        LiquidHours = "20261215:0900-20261215:1730", TradingHours = "20261215:0900-20261215:1730"
    };

    /// <summary>
    /// Instrument, preferences and quote share the instrument's StableKey. The bid sits 0.02 below
    /// last and the ask equals last, and the open is always 101.
    /// </summary>
    internal static InstrumentRuntimeState Live(ResolvedInstrument instrument, DateTimeOffset quotedAt, decimal last,
        decimal? previousClose = 100m) => new()
    {
        Instrument = instrument,
        Preferences = QuotePreferences.CreateDefault(instrument.StableKey),
        IsSubscribed = true,
        QuoteStatus = new() { State = InstrumentFeedStateKind.Live },
        BarsStatus = new() { State = InstrumentFeedStateKind.Live },
        Quote = new()
        {
            InstrumentKey = instrument.StableKey, TimestampUtc = quotedAt, Last = last, Bid = last - 0.02m, Ask = last,
            PreviousClose = previousClose, Open = 101m, HaltState = TradingHaltState.NotHalted, FeedState = InstrumentFeedStateKind.Live
        }
    };

    [Fact]
    public void Scan_ranks_fresh_rows_flags_stale_ones_and_measures_breadth_and_sectors()
    {
        // Flagged as a system instrument, the benchmark takes part in the scan but gets no row of
        // its own.
        var benchmark = Live(new() { SecurityType = "FUT", Symbol = "CAC40", DisplaySymbol = "FCE", Currency = "EUR", TimeZoneId = "Europe/Paris" },
            Now.AddSeconds(-1), 7_500m) with { IsSystemInstrument = true };
        // Source 101 against benchmark 100 on a base-100 scale. Both stocks share these
        // indicators.
        var indicators = new InstrumentRuntimeIndicators
        {
            MainTrendUsesBase100 = true, SourceBase100 = 101m, BenchmarkBase100 = 100m, MainTrend = 1m,
            BenchmarkInstrumentKey = benchmark.Instrument.StableKey
        };
        var fresh = Live(Stock("BNP"), Now.AddSeconds(-2), 102m) with { Indicators = indicators };
        var stale = Live(Stock("GLE"), Now.AddMinutes(-5), 99m) with { Indicators = indicators };

        var snapshot = new MarketAnalysisService().Build([stale, fresh, benchmark], Now);

        // The fresh BNP row ranks first even though GLE comes first in the input.
        Assert.Equal(new[] { "BNP", "GLE" }, snapshot.Rows.Select(row => row.Symbol));
        var top = snapshot.Rows[0];
        Assert.True(top.IsEligible, string.Join("; ", top.Reasons));
        // Last 102 against previous close 100 is a 2% change.
        Assert.Equal(2m, top.ChangePercent);
        // Source base 101 minus benchmark base 100 is 1, the same as the MainTrend given.
        Assert.Equal(1m, top.RelativeStrength);
        Assert.False(snapshot.Rows[1].IsEligible);
        // GLE was quoted five minutes before Now, so it stays listed but is ineligible, with a
        // stale-quote reason.
        Assert.Contains(snapshot.Rows[1].Reasons, reason => reason.StartsWith("Quote unavailable, stale"));
        Assert.Equal(new MarketBreadth(2, 2, 1, 1, 0, 0), snapshot.Breadth);
        // Both stocks are in Banks, so there is one sector. Its change is the mean of BNP's +2%
        // and GLE's −1% (99 against 100): (2 − 1) / 2 = 0.5.
        Assert.Equal(0.5m, Assert.Single(snapshot.Sectors).ChangePercent);
        // The opening gap of the daily analysis is open 101 against the quote's previous close 100.
        Assert.Equal(100m, top.Daily.PreviousClose);
        Assert.Equal(1m, top.Daily.OpeningGapPoints);
    }

    [Fact]
    public void Daily_analysis_uses_the_directly_preceding_session_close_and_rejects_a_close_after_a_gap()
    {
        var instrument = Stock("BNP");
        // A daily bar stamped 17:00 UTC on the given December day, with high and low one point
        // either side of the close.
        DailyBarSnapshot Day(int day, decimal close) => new()
        {
            InstrumentKey = instrument.StableKey, Date = new DateOnly(2026, 12, day), TimestampUtc = new DateTimeOffset(2026, 12, day, 17, 0, 0, TimeSpan.Zero),
            Open = close, High = close + 1m, Low = close - 1m, Close = close
        };
        // With no previous close on the quote, AnalyzeDaily has to find it in the daily bars.
        var state = Live(instrument, Now.AddSeconds(-2), 102m, previousClose: null) with
        {
            DailyBars = [Day(11, 95m), Day(14, 100m)],
            ObservedDailyDates = new HashSet<DateOnly> { new(2026, 12, 14) }
        };

        var daily = MarketAnalysisService.AnalyzeDaily(state, Now, sessions: 5);
        Assert.Equal(100m, daily.PreviousClose);
        Assert.Equal(new DateOnly(2026, 12, 14), daily.PreviousSessionDate);
        // Two history rows plus the current session row.
        Assert.Equal(3, daily.Sessions.Count);
        Assert.True(daily.Sessions[^1].IsCurrentSession);

        // With only the bar of the 11th, Monday the 14th is missing, so the Friday close is
        // refused rather than used across the gap.
        var afterGap = MarketAnalysisService.AnalyzeDaily(state with { DailyBars = [Day(11, 95m)] }, Now);
        Assert.Null(afterGap.PreviousClose);
    }

    [Fact]
    public void Base100_readout_reports_the_last_common_minute_and_exports_it_only_when_consistent()
    {
        var benchmark = Live(new() { SecurityType = "FUT", Symbol = "CAC40", DisplaySymbol = "FCE", Currency = "EUR", TimeZoneId = "Europe/Paris" },
            Now.AddSeconds(-1), 7_500m);
        var source = Live(Stock("BNP"), Now.AddSeconds(-1), 102m);
        RelativeStrengthPoint Point(int minutesAgo, decimal sourceBase100, decimal benchmarkBase100) => new()
        {
            SourceInstrumentKey = source.Instrument.StableKey, BenchmarkInstrumentKey = benchmark.Instrument.StableKey, AnchorId = "sbf-fce-0900",
            TimestampUtc = Now.AddMinutes(-minutesAgo), MarketTimestamp = Now.AddMinutes(-minutesAgo),
            SourceBase100 = sourceBase100, BenchmarkBase100 = benchmarkBase100, Delta = sourceBase100 - benchmarkBase100
        };
        // Consistent points: each Delta equals source minus benchmark, 100.5 − 100.1 = 0.4, then
        // 101 − 100.2 = 0.8.
        var points = new[] { Point(2, 100.5m, 100.1m), Point(1, 101m, 100.2m) };
        source = source with
        {
            Indicators = new()
            {
                BenchmarkInstrumentKey = benchmark.Instrument.StableKey, RelativeStrengthAnchorId = "sbf-fce-0900", MainTrendUsesBase100 = true,
                MainTrend = 0.8m, SourceBase100 = 101m, BenchmarkBase100 = 100.2m, RelativeStrengthPoints = points
            }
        };

        var readout = MarketBase100Readout.Build(source, benchmark, Now);
        Assert.Equal(DailyTrendStatus.Available, readout.CurrentTrend.Status);
        // The trend is the MainTrend of 0.8, which agrees with the last common minute's delta.
        Assert.Equal(0.8m, readout.CurrentTrend.Value);
        var lines = MarketBase100Csv.Write(readout).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"0.8\",\"Available\"", lines[2]);

        // A Delta of 5 at the last minute no longer equals 101 − 100.2 = 0.8. The readout
        // therefore withholds the trend, and the CSV keeps a single line.
        var broken = source with { Indicators = source.Indicators with { RelativeStrengthPoints = [points[0], points[1] with { Delta = 5m }] } };
        var rejected = MarketBase100Readout.Build(broken, benchmark, Now);
        Assert.Equal(DailyTrendStatus.Base100Inconsistent, rejected.CurrentTrend.Status);
        Assert.Null(rejected.CurrentTrend.Value);
        Assert.Single(MarketBase100Csv.Write(rejected).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        // 81 against 80 is a 1.25% rise: (81 − 80) / 80 × 100.
        Assert.Equal(1.25m, MarketBase100Readout.Historical(80m, 81m).Value);
    }

    [Fact]
    public void Opportunity_scanner_fails_closed_without_a_session_a_pair_or_a_reception_time()
    {
        // A liquidity notional of zero fails validation.
        Assert.Throws<ArgumentException>(() => MarketOpportunityEngine.Validate(new MarketScanSettings { LiquidityNotional = 0m }));
        var engine = new MarketOpportunityEngine();
        var stock = Stock("BNP");
        // This quote event has no AvailableAtUtc and no payload, and the engine throws instead of
        // accepting it.
        Assert.Throws<InvalidDataException>(() => engine.OnEvent(new ReplayEvent { Kind = ReplayEventKind.Quote, InstrumentKey = stock.StableKey }));

        engine.OnEvent(new ReplayEvent
        {
            Kind = ReplayEventKind.Instrument, AvailableAtUtc = Now, InstrumentKey = stock.StableKey,
            Definition = new(stock, QuotePreferences.CreateDefault(stock.StableKey))
        });
        // The quote is marked as a synthetic last, not a broker or trade price.
        engine.OnEvent(new ReplayEvent
        {
            Kind = ReplayEventKind.Quote, AvailableAtUtc = Now, InstrumentKey = stock.StableKey,
            Quote = Live(stock, Now, 50m).Quote with { LastSource = QuoteLastSource.Synthetic }
        });
        // No session state and no benchmark pair have reached the engine, so the snapshot reports
        // itself disconnected, with both blockers and a dash as the market.
        var snapshot = engine.Snapshot(Now.AddSeconds(1));

        Assert.False(snapshot.Connected);
        Assert.Contains(snapshot.Blockers, blocker => blocker.Code == "session-unavailable");
        Assert.Contains(snapshot.Blockers, blocker => blocker.Code == "pair-missing");
        Assert.Equal("—", snapshot.Market);
        var row = Assert.Single(snapshot.Opportunities);
        // A row that is not ready gets no signal id, and no ready transition is counted.
        Assert.NotEqual(MarketOpportunityState.Ready, row.State);
        Assert.Null(row.SignalId);
        Assert.Contains("Market session disconnected or paused", row.Reasons);
        Assert.Equal(0, snapshot.ReadyTransitions);
    }

    [Fact]
    public void Opportunity_scanner_takes_a_live_trade_print_as_its_runtime_last()
    {
        var engine = new MarketOpportunityEngine();
        var stock = Stock("BNP");
        // Posts one replay event for the stock, and only instrument events carry the definition
        // with default preferences.
        void On(ReplayEventKind kind, DateTimeOffset at, QuoteTick? quote = null, TradePrint? trade = null) => engine.OnEvent(new ReplayEvent
        {
            Kind = kind, AvailableAtUtc = at, InstrumentKey = stock.StableKey, Quote = quote, Trade = trade,
            Definition = kind == ReplayEventKind.Instrument ? new(stock, QuotePreferences.CreateDefault(stock.StableKey)) : null
        });
        On(ReplayEventKind.Instrument, Now);
        // Live always sets Quote, so the null-forgiving operator only satisfies the compiler.
        On(ReplayEventKind.Quote, Now, Live(stock, Now, 50m).Quote! with { LastSource = QuoteLastSource.IbLast });
        On(ReplayEventKind.TradePrint, Now, trade: new TradePrint
        {
            InstrumentKey = stock.StableKey, TimestampUtc = Now, Price = 50.5m, Size = 10, Source = MarketTradeSource.Last
        });
        // The broker's own Last is not kept; the print's stays through the next quote.
        On(ReplayEventKind.Quote, Now.AddSeconds(1), Live(stock, Now.AddSeconds(1), 51m).Quote! with { LastSource = QuoteLastSource.IbLast });

        // The runtime last is 50.5 from the print, not the 51 of the later IbLast quote.
        Assert.Equal(50.5m, Assert.Single(engine.Snapshot(Now.AddSeconds(1)).Instruments).Quote!.Last);
    }
}
