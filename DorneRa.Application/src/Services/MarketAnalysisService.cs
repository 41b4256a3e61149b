/*
 * Turns a batch of instrument runtime states into a market scan snapshot. Each non-system
 * instrument is first filtered by market, classification and search text. It is then checked
 * against freshness, halt, spread, volume, relative-strength, short-availability and benchmark
 * rules, and gets a row with its failure reasons and a daily analysis. Rows are sorted, and stock
 * rows are grouped into industry and industry/activity sectors with breadth counts. Timestamps
 * become session dates through MarketDate, and any value stamped after the supplied now is
 * ignored.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;

/// <summary>
/// Holds no state, so one instance can serve concurrent scans; every helper gets what it needs
/// through its parameters.
/// </summary>
public sealed class MarketAnalysisService
{
    /// <summary>
    /// Cancellation is checked once before validation and again at the start of each instrument, so
    /// a cancelled scan stops between rows rather than partway through one.
    /// </summary>
    public MarketAnalysisSnapshot Build(IReadOnlyList<InstrumentRuntimeState> states, DateTimeOffset nowUtc,
        MarketScanOptions? options = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A null options argument uses the defaults. MaximumLastTradeAge is compared as a nullable
        // value, so a null value passes validation; only a non-positive one throws.
        options ??= new();
        if (options.MaximumQuoteAge <= TimeSpan.Zero || options.MaximumLastTradeAge <= TimeSpan.Zero ||
            options.MaximumSpreadPercent < 0m || options.MinimumVolumePerMinute < 0m)
            throw new ArgumentException("Invalid scan thresholds.", nameof(options));
        // The lookup lets benchmark keys be resolved case-insensitively, and it includes system
        // instruments so they can serve as benchmarks. Two states whose keys differ only by case
        // make ToDictionary throw.
        var byKey = states.ToDictionary(state => state.Instrument.StableKey, StringComparer.OrdinalIgnoreCase);
        var rows = new List<MarketScanRow>();
        foreach (var state in states.Where(state => !state.IsSystemInstrument))
        {
            token.ThrowIfCancellationRequested();
            var market = MarketOf(state.Instrument);
            // The value "All" matches exactly and skips the filter. Other values are compared
            // case-insensitively with MarketOf, for example "usd stocks" matches a USD stock.
            if (options.Market != "All" && !market.Equals(options.Market, StringComparison.OrdinalIgnoreCase)) continue;
            // Stored preference classifications win. Otherwise the instrument's own industry,
            // category and subcategory are used.
            var classification = state.Preferences.Classification ?? new MarketClassification
            {
                Industry = state.Instrument.Industry,
                Activity = state.Instrument.Category,
                Subactivity = state.Instrument.Subcategory
            };
            // These comparisons are ordinal and case-sensitive against the normalized group, so a
            // filter value must match the trimmed text exactly, or be "Unclassified" for blank
            // groups.
            if (options.Industry.Length > 0 && NormalizeGroup(classification.Industry) != options.Industry) continue;
            if (options.Activity.Length > 0 && NormalizeGroup(classification.Activity) != options.Activity) continue;
            // The trimmed search text must appear as one contiguous substring of the symbol, long
            // name, industry and activity joined with spaces.
            if (!string.IsNullOrWhiteSpace(options.Search) &&
                !$"{state.Instrument.DisplaySymbol} {state.Instrument.LongName} {classification.Industry} {classification.Activity}"
                    .Contains(options.Search.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            // A quote stamped after nowUtc is treated as absent for halt, spread and price
            // purposes.
            var observed = state.Quote is { TimestampUtc: var timestamp } && timestamp <= nowUtc ? state.Quote : null;
            var feed = observed?.FeedState ?? state.QuoteStatus.State;
            // The last-trade limit, when set, replaces the quote limit for freshness. The spread
            // check further down still uses MaximumQuoteAge.
            var observationAge = options.MaximumLastTradeAge ?? options.MaximumQuoteAge;
            var fresh = IsFresh(state, nowUtc, observationAge, options.QuoteFreshness);
            var reasons = new List<string>();
            // Each failed rule adds a reason. A row is eligible only when the list stays empty,
            // and the reasons are kept on the row.
            if (!fresh) reasons.Add(observed is null ? "No quote" : $"Quote unavailable, stale or {feed}");
            // 0 is an explicit legacy/No-Halt value in DorneRa.
            if (observed is not { HaltState: TradingHaltState.NotHalted }) reasons.Add("Halt status unknown or halted");
            // The spread is taken against the bid. For example, bid 100 and ask 100.5 give (100.5
            // − 100) / 100 × 100 = 0.5%. Under the heartbeat rule it needs the overall freshness
            // result; under any other rule it needs the book's own age check. A crossed book or a
            // non-positive bid gives no spread.
            var spread = observed is { Bid: > 0m, Ask: var ask } && ask >= observed.Bid &&
                (options.QuoteFreshness == QuoteFreshnessRule.FeedHeartbeat
                    ? fresh
                    : QuoteFreshness.Book(observed, nowUtc, options.MaximumQuoteAge))
                ? (ask - observed.Bid) / observed.Bid * 100m : (decimal?)null;
            if (spread is null) reasons.Add("No valid bid/ask"); else if (spread > options.MaximumSpreadPercent) reasons.Add("Spread exceeds threshold");
            // Only bars at least five seconds old and no older than one minute count, and negative
            // volumes are dropped. No qualifying bar gives a null volume, which is different from
            // zero and fails any positive minimum.
            var recent = state.Bars.Where(bar => bar.TimestampUtc.AddSeconds(5) <= nowUtc &&
                bar.TimestampUtc >= nowUtc.AddMinutes(-1) && bar.Volume >= 0).ToArray();
            decimal? volume = recent.Length == 0 ? null : recent.Sum(bar => (decimal)bar.Volume);
            if (options.MinimumVolumePerMinute > 0m && (volume is null || volume < options.MinimumVolumePerMinute))
                reasons.Add("Insufficient observed volume in last minute");
            // The trend is used only when it is flagged as Base100 and both Base100 series exist.
            // Long scans need a positive trend and short scans a negative one, so exact parity
            // fails both directions.
            var trend = state.Indicators.MainTrendUsesBase100
                && state.Indicators.SourceBase100 is not null && state.Indicators.BenchmarkBase100 is not null
                ? state.Indicators.MainTrend
                : null;
            // Zero represents exact benchmark parity, not a missing reading.
            if (trend is null) reasons.Add("Relative strength unavailable");
            else if (options.ShortCandidates ? trend >= 0m : trend <= 0m) reasons.Add("Relative strength opposes selected direction");
            // Applies to stocks in short scans only. A positive ShortableShares passes. A zero or
            // negative count fails. When the count is null, the Shortable value must exceed 2.5.
            if (options.ShortCandidates && state.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase) &&
                observed?.ShortableShares is not > 0 &&
                (observed?.ShortableShares is not null || observed?.Shortable is not > 2.5m))
                reasons.Add("Short availability unconfirmed");
            // A missing benchmark key becomes an empty-string lookup that finds nothing. Benchmark
            // staleness matters only when a trend was accepted.
            byKey.TryGetValue(state.Indicators.BenchmarkInstrumentKey ?? string.Empty, out var benchmark);
            if (trend is not null && (benchmark is null || !IsFresh(benchmark, nowUtc, observationAge, options.QuoteFreshness)))
                reasons.Add("Benchmark quote unavailable or stale");
            byKey.TryGetValue(state.Preferences.DailyBenchmarkInstrumentKey ?? string.Empty, out var dailyBenchmark);
            var daily = AnalyzeDaily(state, nowUtc, dailyBenchmark, token: token);
            // The last price counts only when it is positive, its trade time is not in the future,
            // and that time falls on today's market date. Otherwise both percentage changes come
            // out null.
            var last = observed is { Last: > 0m } && QuoteFreshness.LastAt(observed) is { } lastAt && lastAt <= nowUtc &&
                       MarketDate(state.Instrument, lastAt) == MarketDate(state.Instrument, nowUtc)
                ? observed.Last : (decimal?)null;
            var currentOpen = observed is null ? null
                : CurrentSessionValue(state.Instrument, nowUtc, observed.Open, QuoteFreshness.OpenAt(observed));
            // The first percentage is measured against the daily previous close and the second
            // against today's open. Percent returns null when either input is missing.
            rows.Add(new(state, market, classification,
                Percent(last, daily.PreviousClose), Percent(last, currentOpen), trend, spread,
                volume, fresh, reasons.Count == 0, reasons, daily));
        }
        // Sorting and the sector groupings both work from the same unsorted row list, so sector
        // results do not depend on the chosen sort order.
        var sorted = Sort(rows, options);
        // Only stock rows are grouped. Sectors are ordered by average change, highest first; an
        // all-null sector compares as lowest and lands last, with ties broken by industry name.
        var sectors = rows.Where(row => row.State.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => NormalizeGroup(row.Classification.Industry)).Select(group => Sector(group.Key, "", group))
            .OrderByDescending(item => item.ChangePercent).ThenBy(item => item.Industry).ToArray();
        var subsectors = rows.Where(row => row.State.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => (NormalizeGroup(row.Classification.Industry), NormalizeGroup(row.Classification.Activity)))
            .Select(group => Sector(group.Key.Item1, group.Key.Item2, group))
            .OrderByDescending(item => item.ChangePercent).ThenBy(item => item.Activity).ToArray();
        // Breadth covers every row that passed the filters, eligible or not.
        return new(nowUtc, sorted, Breadth(rows), sectors, subsectors);
    }

    /// <summary>
    /// Returns the previous close, the opening gap, the range-gap readout and up to sessions
    /// historical rows plus one current-session row. It throws when sessions is outside 1 to 260.
    /// </summary>
    public static InstrumentDailyAnalysis AnalyzeDaily(InstrumentRuntimeState state, DateTimeOffset nowUtc,
        InstrumentRuntimeState? benchmark = null, int sessions = 5, CancellationToken token = default,
        MarketBase100Readout? base100 = null)
    {
        token.ThrowIfCancellationRequested();
        // The requested sessions remain historical/reference rows; the extra
        // visible row is the independently observed current session.
        if (sessions is < 1 or > 260) throw new ArgumentOutOfRangeException(nameof(sessions));
        var currentDate = MarketDate(state.Instrument, nowUtc);
        // History holds only bars dated before today's market date and not stamped after nowUtc.
        var history = DailyHistory(state, currentDate, nowUtc);
        var lastHistory = history.LastOrDefault();
        // The latest bar is used as the reference only when the resolver confirms it is the
        // session directly before today, for example not a bar several sessions old after a data
        // gap.
        if (lastHistory is not null && !PreviousSessionCloseResolver.IsPreviousSession(
                state.Instrument, lastHistory.Date, currentDate))
            lastHistory = null;
        // The quote must be from today's market date and not in the future. A quote stamped
        // yesterday contributes no open, high, low or previous close.
        var currentQuote = state.Quote is { } q && q.TimestampUtc <= nowUtc &&
                           MarketDate(state.Instrument, q.TimestampUtc) == currentDate ? q : null;
        // The quote's own previous close wins when it is positive. The history close is the
        // fallback only when the resolver allows it for the current daily return.
        var previousClose = currentQuote?.PreviousClose is > 0m
            ? currentQuote.PreviousClose
            : PreviousSessionCloseResolver.CanUseForCurrentDailyReturn(state, lastHistory, currentDate)
            ? lastHistory!.Close : (decimal?)null;
        // Each session value needs its own observation time on today's market date. For example,
        // an open carried over from yesterday's feed becomes null even if the quote itself is
        // current.
        var open = currentQuote is null ? null : CurrentSessionValue(
            state.Instrument, nowUtc, currentQuote.Open, QuoteFreshness.OpenAt(currentQuote));
        var high = currentQuote is null ? null : CurrentSessionValue(
            state.Instrument, nowUtc, currentQuote.SessionHigh, QuoteFreshness.SessionHighAt(currentQuote));
        var low = currentQuote is null ? null : CurrentSessionValue(
            state.Instrument, nowUtc, currentQuote.SessionLow, QuoteFreshness.SessionLowAt(currentQuote));
        // The opening gap in price points, for example open 102 against previous
        // close 100 gives 2.
        decimal? openingGapPoints = open is > 0m && previousClose is > 0m ? open.Value - previousClose.Value : null;
        // Computed from the confirmed previous-session bar and today's low and high. ReadLegacyGap
        // repeats the same inputs to produce the readout on its own.
        var gap = LegacyRangeGapReadout.Calculate(lastHistory, low, high);
        var rows = DailyRows(state, benchmark, nowUtc, history, sessions, base100);
        // The reference date is reported only when the history close equals the previous close
        // actually used. When the quote supplied a different value, the date is null because no
        // bar backs it.
        return new(currentDate, lastHistory is not null && lastHistory.Close == previousClose ? lastHistory.Date : (DateOnly?)null,
            previousClose, openingGapPoints, Percent(open, previousClose), gap.State, gap.RemainingPoints, rows)
            { OpeningGap = OpeningGapAnalyzer.Analyze(state, nowUtc, token) };
    }

    public static DateOnly MarketDate(ResolvedInstrument instrument, DateTimeOffset time)
    {
        // Falls back to UTC when the zone cannot be resolved. For example, 02:00 UTC is still the
        // previous calendar day in a zone five hours behind.
        var zone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId) ?? TimeZoneInfo.Utc;
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time, zone).Date);
    }

    /// <summary>
    /// Fresh requires all of these: a subscription, no stale flag, a positive last price, the age
    /// check selected by rule, and a Live feed state. The quote's own feed state takes precedence
    /// over the status record. The heartbeat rule ignores maximumAge and only requires the quote
    /// not to be in the future and the bars to show a heartbeat.
    /// </summary>
    private static bool IsFresh(InstrumentRuntimeState state, DateTimeOffset now, TimeSpan maximumAge,
        QuoteFreshnessRule rule = QuoteFreshnessRule.ComponentAge) =>
        state.IsSubscribed && !state.IsStale && state.Quote is { Last: > 0m } quote &&
        (rule == QuoteFreshnessRule.FeedHeartbeat
            ? quote.TimestampUtc <= now && QuoteFreshness.BarHeartbeat(state.Bars, now)
            : QuoteFreshness.Last(quote, now, maximumAge)) &&
        (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live;

    /// <summary>
    /// Gives the percentage change from reference to value. For example, 103 against 100 gives
    /// (1.03 − 1) × 100 = 3. A null value or a non-positive reference gives null.
    /// </summary>
    private static decimal? Percent(decimal? value, decimal? reference) =>
        value is null || reference is not > 0m ? null : (value.Value / reference.Value - 1m) * 100m;
    /// <summary>
    /// Futures map to "Futures", stocks to their upper-cased currency plus " stocks" (for example
    /// "USD stocks"), and everything else to "Other".
    /// </summary>
    private static string MarketOf(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) ? "Futures"
        : instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase) ? instrument.Currency.ToUpperInvariant() + " stocks"
        : "Other";
    private static string NormalizeGroup(string value) => string.IsNullOrWhiteSpace(value) ? "Unclassified" : value.Trim();
    /// <summary>
    /// Counts, in order: total rows, rows with a change, advancers, decliners, unchanged rows and
    /// unmeasured rows. The last equals the total minus the measured count.
    /// </summary>
    private static MarketBreadth Breadth(IEnumerable<MarketScanRow> source)
    {
        var rows = source.ToArray();
        var measured = rows.Where(row => row.ChangePercent is not null).ToArray();
        return new(rows.Length, measured.Length, measured.Count(row => row.ChangePercent > 0m),
            measured.Count(row => row.ChangePercent < 0m), measured.Count(row => row.ChangePercent == 0m), rows.Length - measured.Length);
    }
    private static SectorAnalysis Sector(string industry, string activity, IEnumerable<MarketScanRow> source)
    {
        var rows = source.ToArray();
        var movements = rows.Where(row => row.ChangePercent is not null).Select(row => row.ChangePercent!.Value).ToArray();
        // The sector change is a plain unweighted mean of the members' non-null changes, or null
        // when none has one.
        return new(industry, activity, movements.Length == 0 ? null : movements.Average(), Breadth(rows));
    }
    /// <summary>
    /// Drops bars for other instruments, bars dated on or after end, and bars stamped after now.
    /// When one date appears more than once, the last in source order wins. The result is in
    /// ascending date order.
    /// </summary>
    private static DailyBarSnapshot[] DailyHistory(InstrumentRuntimeState state, DateOnly end, DateTimeOffset now) =>
        state.DailyBars.Where(bar => bar.Date < end && bar.TimestampUtc <= now &&
            bar.InstrumentKey.Equals(state.Instrument.StableKey, StringComparison.OrdinalIgnoreCase)).GroupBy(bar => bar.Date)
            .Select(group => group.Last()).OrderBy(bar => bar.Date).ToArray();
    /// <summary>
    /// Same-day test for a last price, used for the current row's close and for benchmark checks.
    /// </summary>
    private static QuoteTick? CurrentDailyQuote(InstrumentRuntimeState state, DateTimeOffset now)
    {
        var quote = state.Quote;
        return quote is { Last: > 0m } && quote.TimestampUtc <= now &&
            QuoteFreshness.LastAt(quote) is { } lastAt && lastAt <= now &&
            MarketDate(state.Instrument, lastAt) == MarketDate(state.Instrument, now)
            ? quote : null;
    }
    /// <summary>
    /// Shared guard for open, high and low. The value must be positive and observed no later than
    /// now on the same market date as now.
    /// </summary>
    private static decimal? CurrentSessionValue(ResolvedInstrument instrument, DateTimeOffset now,
        decimal? value, DateTimeOffset? observedAt) =>
        value is > 0m && observedAt is { } at && at <= now &&
        MarketDate(instrument, at) == MarketDate(instrument, now)
        ? value : null;

    /// <summary>
    /// Produces min(sessions, history length) historical rows, oldest first, followed by exactly
    /// one current row, even when history is empty.
    /// </summary>
    private static IReadOnlyList<DailyAnalysisRow> DailyRows(InstrumentRuntimeState state,
        InstrumentRuntimeState? benchmark, DateTimeOffset now, DailyBarSnapshot[] history,
        int sessions, MarketBase100Readout? base100)
    {
        var currentDate = MarketDate(state.Instrument, now);
        var benchmarkDate = benchmark is null ? (DateOnly?)null : MarketDate(benchmark.Instrument, now);
        var benchmarkHistory = benchmark is null ? Array.Empty<DailyBarSnapshot>()
            : DailyHistory(benchmark, benchmarkDate!.Value, now);
        var rows = new List<DailyAnalysisRow>();
        for (var position = Math.Max(0, history.Length - sessions); position < history.Length; position++)
        {
            var bar = history[position];
            // The oldest bar in history has no previous bar, so its change and comparison status
            // report a missing source reference.
            var previous = position == 0 ? null : history[position - 1];
            // The benchmark bar is the latest one on or before the source date. When it is
            // earlier, BuildDailyRow flags EndDateMismatch instead of comparing different days.
            // Its reference is the benchmark bar just before it.
            var other = benchmarkHistory.LastOrDefault(item => item.Date <= bar.Date);
            var otherPrevious = other is null ? null
                : benchmarkHistory.LastOrDefault(item => item.Date < other.Date);
            // Historical rows keep the default reference validity, and their trend comes from the
            // bar's own open and close.
            rows.Add(BuildDailyRow(bar.Date, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume, previous,
                false, null, benchmark?.Instrument.StableKey, other?.Date, other?.Close,
                otherPrevious, null)
                with { Trend = MarketBase100Readout.Historical(bar.Open, bar.Close) });
        }

        var current = CurrentDailyQuote(state, now);
        var currentQuote = state.Quote;
        // The open, high, low and volume come from any same-day market observation. The close
        // comes separately from the stricter last-price check, so a row can have a range but no
        // close.
        var currentObservation = currentQuote is { TimestampUtc: var observed } &&
            QuoteFreshness.HasMarketObservation(currentQuote) && observed <= now &&
            MarketDate(state.Instrument, observed) == currentDate ? currentQuote : null;
        var currentOpen = currentObservation is null ? null
            : CurrentSessionValue(state.Instrument, now, currentObservation.Open, QuoteFreshness.OpenAt(currentObservation));
        var currentHigh = currentObservation is null ? null
            : CurrentSessionValue(state.Instrument, now, currentObservation.SessionHigh,
                QuoteFreshness.SessionHighAt(currentObservation));
        var currentLow = currentObservation is null ? null
            : CurrentSessionValue(state.Instrument, now, currentObservation.SessionLow,
                QuoteFreshness.SessionLowAt(currentObservation));
        var currentVolume = currentObservation is null ? null : ObservedPriceVolume.Resolve(state, now);
        var benchmarkCurrent = benchmark is null ? null : CurrentDailyQuote(benchmark, now);
        // The current comparison fails as SourceQuoteUnavailable unless the source is fresh within
        // 30 seconds and has a same-day last price. Only then is the benchmark checked, and it
        // must pass the same tests or the status becomes BenchmarkQuoteUnavailable. No benchmark
        // leaves the status to BuildDailyRow.
        DailyRelativeStatus? currentUnavailable = IsFresh(state, now, TimeSpan.FromSeconds(30)) && current is not null
            ? benchmark is null || IsFresh(benchmark, now, TimeSpan.FromSeconds(30)) && benchmarkCurrent is not null
            ? null : DailyRelativeStatus.BenchmarkQuoteUnavailable
            : DailyRelativeStatus.SourceQuoteUnavailable;
        var latestHistory = history.LastOrDefault();
        // The current row's change is allowed only when the resolver accepts the latest history
        // bar as the reference. The benchmark gets the same check against its own history and
        // date.
        var sourceReferenceValid = PreviousSessionCloseResolver.CanUseForCurrentDailyReturn(
            state, latestHistory, currentDate);
        var benchmarkHistoryLatest = benchmarkHistory.LastOrDefault();
        var benchmarkReferenceValid = benchmark is not null && PreviousSessionCloseResolver
            .CanUseForCurrentDailyReturn(benchmark, benchmarkHistoryLatest, benchmarkDate!.Value);
        // The trend comes from the supplied Base100 readout. Without one, a placeholder reports
        // the Base100 data as missing rather than leaving the trend null.
        rows.Add(BuildDailyRow(currentDate, currentOpen, currentHigh, currentLow, current?.Last,
            currentVolume, latestHistory, true, current is null ? null : QuoteFreshness.LastAt(current),
            benchmark?.Instrument.StableKey,
            benchmarkDate, benchmarkCurrent?.Last, benchmarkHistoryLatest,
            benchmarkCurrent is null ? null : QuoteFreshness.LastAt(benchmarkCurrent),
            currentUnavailable, sourceReferenceValid, benchmarkReferenceValid)
            with { Trend = base100?.CurrentTrend ?? new DailyTrendReading
            {
                Kind = DailyTrendKind.IntradayBase100,
                Status = DailyTrendStatus.Base100Missing,
                Description = "Current Trend requires the captured intraday benchmark and its common-minute Base100 observations."
            } });
        return rows;
    }

    private static DailyAnalysisRow BuildDailyRow(
        DateOnly date, decimal? open, decimal? high, decimal? low, decimal? close, long? volume,
        DailyBarSnapshot? previous, bool current, DateTimeOffset? observed,
        string? benchmarkKey, DateOnly? benchmarkDate, decimal? benchmarkClose,
        DailyBarSnapshot? benchmarkPrevious, DateTimeOffset? benchmarkObserved,
        DailyRelativeStatus? unavailable = null, bool sourceReferenceValid = true,
        bool benchmarkReferenceValid = true)
    {
        // The change is against the previous close, for example close 102 on reference 100 gives
        // 2.
        var change = close is > 0m && sourceReferenceValid ? Percent(close, previous?.Close) : null;
        var benchmarkChange = benchmarkClose is > 0m && benchmarkReferenceValid
            ? Percent(benchmarkClose, benchmarkPrevious?.Close) : null;
        // Statuses are checked in order, and the first match wins. No benchmark key comes first,
        // then any status supplied by the caller. Next come a missing source close, a benchmark
        // date that differs from the row date, a missing benchmark close, and a missing reference
        // on either side. After those come reference dates that differ, then reference validity.
        var status = benchmarkKey is null ? DailyRelativeStatus.NoBenchmark
            : unavailable ?? (close is > 0m ? benchmarkDate != date ? DailyRelativeStatus.EndDateMismatch
            : benchmarkClose is not > 0m ? DailyRelativeStatus.BenchmarkCloseUnavailable
            : previous is not { Close: > 0m } ? DailyRelativeStatus.SourceReferenceMissing
            : benchmarkPrevious is not { Close: > 0m } ? DailyRelativeStatus.BenchmarkReferenceMissing
            : previous.Date != benchmarkPrevious.Date ? DailyRelativeStatus.ReferenceDateMismatch
            : !sourceReferenceValid ? DailyRelativeStatus.SourceReferenceMissing
            : !benchmarkReferenceValid ? DailyRelativeStatus.BenchmarkReferenceMissing
            : DailyRelativeStatus.Available : DailyRelativeStatus.SourceCloseUnavailable);
        // The relative value exists only when the status is Available, and that status guarantees
        // both changes are non-null. For example, a 2% change against a 0.5% benchmark gives 1.5.
        return new DailyAnalysisRow(date,
            open, high, low, close is > 0m ? close : null, volume,
            change, status is DailyRelativeStatus.Available ? change - benchmarkChange : null, current)
            { ReferenceDate = previous?.Date, ReferenceClose = sourceReferenceValid
                ? previous is { Close: > 0m } ? previous.Close : null : null,
                PriceObservedAtUtc = observed, Comparison = new()
                {
                    Status = status,
                    BenchmarkKey = benchmarkKey,
                    BenchmarkDate = benchmarkDate,
                    BenchmarkReferenceDate = benchmarkPrevious?.Date,
                    BenchmarkReferenceClose = benchmarkReferenceValid
                        ? benchmarkPrevious is { Close: > 0m } ? benchmarkPrevious.Close : null : null,
                    BenchmarkClose = benchmarkClose is > 0m ? benchmarkClose : null,
                    BenchmarkChangePercent = benchmarkChange,
                    BenchmarkPriceObservedAtUtc = benchmarkObserved
                } };
    }

    /// <summary>
    /// Gives the same range-gap readout that AnalyzeDaily computes, without building the daily rows
    /// or the opening-gap analysis.
    /// </summary>
    public static LegacyRangeGapReadout ReadLegacyGap(InstrumentRuntimeState state, DateTimeOffset now)
    {
        var currentDate = MarketDate(state.Instrument, now);
        var lastHistory = DailyHistory(state, currentDate, now).LastOrDefault();
        if (lastHistory is not null && !PreviousSessionCloseResolver.IsPreviousSession(
                state.Instrument, lastHistory.Date, currentDate))
            lastHistory = null;
        var currentQuote = state.Quote;
        var currentObservation = currentQuote is { TimestampUtc: var observed } && observed <= now &&
            MarketDate(state.Instrument, observed) == currentDate ? currentQuote : null;
        return LegacyRangeGapReadout.Calculate(lastHistory,
            currentObservation is null ? null
                : CurrentSessionValue(state.Instrument, now, currentObservation.SessionLow,
                    QuoteFreshness.SessionLowAt(currentObservation)),
            currentObservation is null ? null
                : CurrentSessionValue(state.Instrument, now, currentObservation.SessionHigh,
                    QuoteFreshness.SessionHighAt(currentObservation)));
    }

    private static IReadOnlyList<MarketScanRow> Sort(IReadOnlyList<MarketScanRow> rows, MarketScanOptions options)
    {
        // Unknown sort names fall back to the change percentage.
        Func<MarketScanRow, decimal?> key = options.SortBy switch
        {
            "Relative strength" => row => row.RelativeStrength,
            "Spread" => row => row.SpreadPercent,
            "Volume/min" => row => row.VolumePerMinute,
            _ => row => row.ChangePercent
        };
        // Symbol sorting is case-insensitive and ignores the numeric key entirely.
        if (options.SortBy == "Symbol")
            return (options.Descending
                ? rows.OrderByDescending(row => row.Symbol, StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(row => row.Symbol, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Rows with a value are ordered by the key in the chosen direction, with ties always
        // broken by ascending symbol. Rows without a value follow afterwards in symbol order,
        // whatever the direction.
        var measured = rows.Where(row => key(row) is not null);
        return (options.Descending ? measured.OrderByDescending(key) : measured.OrderBy(key))
            .ThenBy(row => row.Symbol, StringComparer.OrdinalIgnoreCase)
            .Concat(rows.Where(row => key(row) is null).OrderBy(row => row.Symbol, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }
}
