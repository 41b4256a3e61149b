/*
 * Checks two analysis services against a stream of five-second bars. ReplayCoverageAnalyzer reads
 * replay events asynchronously and grades each instrument's session as complete, incomplete or
 * unknown. SessionRecoveryPlanner's static helpers turn stored bars into covered ranges, find the
 * gaps and split them into request windows. Both tests build their input from the shared Open
 * instant and the Bar factory, so every bar has the same prices unless a close is passed.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Tests.Analysis;

public sealed class RecordingCoverageTests
{
    /// <summary>
    /// 08:00 UTC is 09:00 in Paris in winter, which is the opening of the trading hours used below.
    /// </summary>
    private static readonly DateTimeOffset Open = new(2026, 12, 15, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Prices and volume are fixed, so two bars at one timestamp are identical unless a different
    /// close is given.
    /// </summary>
    private static RealtimeBarSnapshot Bar(string key, DateTimeOffset at, decimal close = 10m) => new()
    {
        InstrumentKey = key, TimestampUtc = at, Source = MarketTradeSource.Last,
        Open = 10m, High = 10.5m, Low = 9.5m, Close = close, Volume = 100, TradeCount = 3
    };

    /// <summary>
    /// Yields before each item, so the analyzer is driven through real asynchronous enumeration
    /// rather than an already completed sequence.
    /// </summary>
    private static async IAsyncEnumerable<ReplayEvent> Events(IEnumerable<ReplayEvent> events)
    {
        foreach (var item in events) { await Task.Yield(); yield return item; }
    }

    [Fact]
    public async Task Coverage_counts_the_expected_session_bars_and_classifies_gaps_duplicates_and_missing_schedules()
    {
        // One minute of trading hours in Paris: twelve expected five-second bars.
        ResolvedInstrument Stock(string symbol, string hours) => new()
        {
            SecurityType = "STK", Symbol = symbol, DisplaySymbol = symbol, Currency = "EUR", Exchange = "SBF",
            TimeZoneId = "Europe/Paris", TradingHours = hours
        };
        var complete = Stock("AAA", "20261215:0900-20261215:0901");
        var gapped = Stock("BBB", "20261215:0900-20261215:0901");
        var unscheduled = Stock("CCC", "");
        var definitions = new[] { complete, gapped, unscheduled }.Select(item => new ReplayInstrument(item, QuotePreferences.CreateDefault(item.StableKey))).ToArray();
        // AvailableAtUtc is five seconds after the bar start, the moment a five-second bar closes.
        ReplayEvent Live(ResolvedInstrument instrument, DateTimeOffset at) => new()
        {
            Kind = ReplayEventKind.RealtimeBar, InstrumentKey = instrument.StableKey, AvailableAtUtc = at.AddSeconds(5), Bar = Bar(instrument.StableKey, at)
        };
        var slots = Enumerable.Range(0, 12).Select(index => Open.AddSeconds(5 * index)).ToArray();
        // AAA gets all twelve slots plus a second copy of slot 3, which is one duplicate with
        // nothing missing. BBB lacks slot 0 and gets a bar at +2 s, which lies off the five-second
        // grid. CCC has one bar but an empty schedule, so no expected count can be derived.
        var events = slots.Select(at => Live(complete, at)).Append(Live(complete, slots[3]))
            .Concat(slots.Skip(1).Select(at => Live(gapped, at))).Append(Live(gapped, Open.AddSeconds(2)))
            .Append(Live(unscheduled, Open));

        var report = await ReplayCoverageAnalyzer.AnalyzeAsync(Events(events), definitions);

        var bySymbol = report.Instruments.ToDictionary(item => item.DisplaySymbol);
        Assert.Equal(ReplayCoverageStatus.CompleteWithDuplicates, bySymbol["AAA"].Status);
        Assert.Equal((12L, 0L, 1L), (bySymbol["AAA"].ExpectedBars!.Value, bySymbol["AAA"].MissingBars, bySymbol["AAA"].DuplicateBars));
        Assert.Equal(ReplayCoverageStatus.Incomplete, bySymbol["BBB"].Status);
        Assert.Equal((1L, 1L), (bySymbol["BBB"].MissingBars, bySymbol["BBB"].OffGridBars));
        Assert.Equal(ReplayCoverageStatus.Unknown, bySymbol["CCC"].Status);
        Assert.Null(bySymbol["CCC"].ExpectedBars);
        // All bars fall on one market day, so the report lists exactly that date.
        Assert.Equal(new[] { new DateOnly(2026, 12, 15) }, report.MarketDates);

        // A corrected copy that differs from the stored bar makes the day incomplete.
        var conflicting = await ReplayCoverageAnalyzer.AnalyzeAsync(Events(slots.Select(at => Live(complete, at))
            .Append(Live(complete, slots[0]) with { Bar = Bar(complete.StableKey, slots[0], close: 10.2m) })), definitions);
        // Only AAA is in this stream. An identical repeat left it CompleteWithDuplicates above,
        // but a close of 10.2 against the stored 10 does not.
        Assert.Equal(ReplayCoverageStatus.Incomplete, Assert.Single(conflicting.Instruments).Status);
    }

    [Fact]
    public void Recovery_plans_the_missing_bar_ranges_in_request_windows_and_chunks()
    {
        var t = Open;
        // The span from +3 s to +12 s starts and ends off the grid. The grid starts at +5 and +10
        // lie inside it, and 2 is expected.
        Assert.Equal(2, SessionRecoveryPlanner.SlotCount(t.AddSeconds(3), t.AddSeconds(12)));
        // The bars arrive out of order and the one at +10 is partial. The bars at +0 and +5 merge
        // into one range ending at +10, the partial bar adds nothing, and +20 covers up to +25.
        var coverage = SessionRecoveryPlanner.CoverageFromBars(7, t.AddSeconds(30),
            [Bar("K", t.AddSeconds(5)), Bar("K", t), Bar("K", t.AddSeconds(20)), Bar("K", t.AddSeconds(10)) with { IsPartial = true }]);
        Assert.Equal(new[] { (t, t.AddSeconds(10)), (t.AddSeconds(20), t.AddSeconds(25)) }, coverage.Select(range => (range.From, range.To)));
        // The gaps are the complement of that coverage within the +0 to +30 bounds.
        Assert.Equal(new[] { (t.AddSeconds(10), t.AddSeconds(20)), (t.AddSeconds(25), t.AddSeconds(30)) },
            SessionRecoveryPlanner.Missing(t, t.AddSeconds(30), coverage));

        // A 20-second gap yields a 60-second window that ends at the gap's end and begins 40 s
        // before its start.
        Assert.Equal((t.AddSeconds(-40), t.AddSeconds(20)), SessionRecoveryPlanner.RequestWindow(t, t.AddSeconds(20)));
        Assert.Throws<ArgumentException>(() => SessionRecoveryPlanner.RequestWindow(t, t));
        // Four hours give four one-hour chunks, expected in the order first, last, then the two
        // middle hours.
        Assert.Equal(new[] { t, t.AddHours(3), t.AddHours(1), t.AddHours(2) }, SessionRecoveryPlanner.HourChunks(t, t.AddHours(4)).Select(chunk => chunk.From));
        // Two ranges one minute apart are merged into a single request spanning both.
        Assert.Equal(new[] { (t, t.AddMinutes(3)) }, SessionRecoveryPlanner.RequestGroups([(t, t.AddMinutes(1)), (t.AddMinutes(2), t.AddMinutes(3))]));
        // A 30-hour range is cut into a 24-hour piece and the 6-hour remainder.
        Assert.Equal(new[] { (t, t.AddHours(24)), (t.AddHours(24), t.AddHours(30)) }, SessionRecoveryPlanner.CloudRanges([(t, t.AddHours(30))]));
    }
}
