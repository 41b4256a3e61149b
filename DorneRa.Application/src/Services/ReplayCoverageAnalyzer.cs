/*
 * Measures how completely a replay event stream covers each instrument, with the focus on 5-second
 * bars. AnalyzeAsync streams events into a Builder, which groups them by instrument key in
 * per-instrument accumulators. Each accumulator counts quotes, trade prints and bars, tracks a
 * price range and keeps one bar per timestamp. Complete then passes each accumulator with evidence
 * through Finalize, which checks the stored bars against trading-session windows and a 5-second
 * grid. The results are combined into a report, and an optional callback receives throttled
 * progress snapshots along the way.
 */
using System.Diagnostics;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class ReplayCoverageAnalyzer
{
    /// <summary>
    /// Grid step for both the expected-bar count and the alignment check. Only historical bars
    /// whose size parses as five seconds are stored.
    /// </summary>
    private static readonly TimeSpan BarInterval = TimeSpan.FromSeconds(5);

    public sealed record InstrumentProgress(
        string InstrumentKey,
        string DisplaySymbol,
        long Trades,
        decimal? Low,
        decimal? High);

    /// <summary>
    /// Consumes the whole stream before returning. Cancellation is checked by the enumerator and
    /// again before each event, so a cancelled token throws rather than producing a partial report.
    /// </summary>
    public static async Task<ReplayCoverageReport> AnalyzeAsync(
        IAsyncEnumerable<ReplayEvent> events,
        IReadOnlyList<ReplayInstrument>? knownDefinitions = null,
        CancellationToken cancellationToken = default,
        Action<IReadOnlyList<InstrumentProgress>>? progress = null)
    {
        var builder = new Builder(knownDefinitions, progress);

        await foreach (var item in events.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            builder.Observe(item);
        }

        return builder.Complete();
    }

    public sealed class Builder
    {
        /// <summary>
        /// Keys are case-insensitive, so "aapl" and "AAPL" share one accumulator.
        /// </summary>
        private readonly Dictionary<string, InstrumentAccumulator> accumulators =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Action<IReadOnlyList<InstrumentProgress>>? _progress;
        /// <summary>
        /// Starts at construction, so the first progress snapshot from Observe comes at least 250
        /// ms after the builder is created.
        /// </summary>
        private readonly Stopwatch _sinceProgress = Stopwatch.StartNew();

        public Builder(
            IReadOnlyList<ReplayInstrument>? knownDefinitions = null,
            Action<IReadOnlyList<InstrumentProgress>>? progress = null)
        {
            _progress = progress;

            if (knownDefinitions == null)
                return;

            // Seeding only attaches definitions. A seeded instrument with no later events has no
            // evidence and is left out of the report.
            foreach (var definition in knownDefinitions)
            {
                var key = definition.Instrument.StableKey;
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                Get(accumulators, key).Definition = definition;
            }
        }

        public void Observe(ReplayEvent item)
        {
            var key = ResolveInstrumentKey(item);
            if (string.IsNullOrWhiteSpace(key))
                return;

            var accumulator = Get(accumulators, key);
            // A definition carried by an event replaces any seeded or earlier one.
            if (item.Definition != null)
                accumulator.Definition = item.Definition;

            // Warm-up (context) events never widen the price range. Historical bars of any size
            // count toward it, while only 5-second ones are stored as bars.
            if (!item.IsContext)
            {
                if (item.Trade is { } trade && TradePricePolicy.IsEligible(trade))
                    accumulator.ObservePrice(trade.Price, trade.Price);
                if (item.Bar is { } bar && TradePricePolicy.IsEligible(bar))
                    accumulator.ObservePrice(bar.Low, bar.High);
                if (item.HistoricalBar is { } derived)
                    accumulator.ObservePrice(derived.Low, derived.High);
                // Quotes add their last price only when its source is known.
                if (item.Quote is { } quote && quote.LastSource != QuoteLastSource.Unknown)
                    accumulator.ObservePrice(quote.Last, quote.Last);
            }

            switch (item.Kind)
            {
                case ReplayEventKind.Quote:
                    if (item.Quote != null)
                    {
                        if (item.IsContext) accumulator.ContextQuoteEvents++;
                        else accumulator.QuoteEvents++;
                    }
                    break;
                case ReplayEventKind.TradePrint:
                    if (item.Trade != null)
                    {
                        if (item.IsContext) accumulator.ContextTradePrints++;
                        else accumulator.TradePrints++;
                    }
                    break;
                case ReplayEventKind.RealtimeBar:
                case ReplayEventKind.HistoricalRealtimeBar:
                    // A bar that fails the eligibility policy is neither counted nor stored, even
                    // as context.
                    if (item.Bar != null && TradePricePolicy.IsEligible(item.Bar))
                    {
                        // Context bars are only counted. They never reach AddBar, so they take no
                        // part in duplicates, grid checks or completeness.
                        if (item.IsContext)
                        {
                            accumulator.ContextBarEvents++;
                            break;
                        }

                        accumulator.AddBar(new BarSample(
                            item.Bar.TimestampUtc.ToUniversalTime(),
                            item.Bar.Open,
                            item.Bar.High,
                            item.Bar.Low,
                            item.Bar.Close,
                            item.Bar.Wap,
                            item.Bar.Volume,
                            item.Bar.TradeCount));
                    }
                    break;
                case ReplayEventKind.HistoricalBar:
                    if (item.HistoricalBar is { } historical && IsFiveSecond(historical.BarSize))
                    {
                        if (item.IsContext)
                        {
                            accumulator.ContextBarEvents++;
                            break;
                        }

                        accumulator.AddBar(new BarSample(
                            historical.TimestampUtc.ToUniversalTime(),
                            historical.Open,
                            historical.High,
                            historical.Low,
                            historical.Close,
                            historical.Wap,
                            historical.Volume,
                            historical.TradeCount));
                    }
                    break;
            }

            // Throttles snapshots to at most one per 250 ms of wall time, checked after each
            // event, so a slow stream may publish rarely.
            if (_progress != null && _sinceProgress.ElapsedMilliseconds >= 250)
                PublishProgress();
        }

        private void PublishProgress()
        {
            // Each snapshot includes only instruments with evidence. DisplaySymbol falls back to
            // the key when there is no definition.
            _progress?.Invoke(accumulators.Values
                .Where(item => item.HasEvidence)
                .Select(item => new InstrumentProgress(
                    item.InstrumentKey,
                    item.Definition?.Instrument.DisplaySymbol ?? item.InstrumentKey,
                    item.TradePrints,
                    item.Low,
                    item.High))
                .ToArray());
            _sinceProgress.Restart();
        }

        public ReplayCoverageReport Complete()
        {
            // Publishes a final snapshot whatever time has passed since the last one.
            PublishProgress();

            var instruments = accumulators.Values
                .Where(item => item.HasEvidence)
                .Select(ReplayCoverageAnalyzer.Finalize)
                .OrderBy(item => item.DisplaySymbol, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return new ReplayCoverageReport
            {
                Instruments = instruments,
                MarketDates = instruments.SelectMany(item => item.MarketDates).Distinct().Order().ToArray(),
                BarEvents = instruments.Sum(item => item.BarEvents),
                ContextBarEvents = instruments.Sum(item => item.ContextBarEvents),
                UniqueBars = instruments.Sum(item => item.UniqueBars),
                DuplicateBars = instruments.Sum(item => item.DuplicateBars),
                ConflictingBars = instruments.Sum(item => item.ConflictingBars)
            };
        }
    }

    /// <summary>
    /// Classifies every stored bar into exactly one of: outside session, off-grid, invalid or
    /// complete. It then derives missing bars, cadence, a status and a readable detail line.
    /// </summary>
    private static ReplayInstrumentCoverage Finalize(InstrumentAccumulator accumulator)
    {
        var definition = accumulator.Definition;
        var instrument = definition?.Instrument;
        var displaySymbol = string.IsNullOrWhiteSpace(instrument?.DisplaySymbol)
            ? accumulator.InstrumentKey
            : instrument.DisplaySymbol;

        // With no definition the time-zone id is empty, and UTC is used whenever the resolver
        // returns null.
        var zone = MarketSessionResolver.ResolveTimeZone(instrument?.TimeZoneId ?? string.Empty)
            ?? TimeZoneInfo.Utc;

        var bucketsByMarketDate = accumulator.Bars.Values
            .Select(bucket => bucket.Value)
            .GroupBy(item => instrument == null
                ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(item.TimestampUtc, zone).DateTime)
                : MarketSessionResolver.ResolveTradingSessionDate(instrument, item.TimestampUtc))
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(item => item.TimestampUtc).ToArray());

        var marketDates = bucketsByMarketDate.Keys.Order().ToArray();
        long expected = 0;
        long complete = 0;
        long offSession = 0;
        long offGrid = 0;
        long invalid = 0;
        var scheduleAvailable = false;

        foreach (var (marketDate, bars) in bucketsByMarketDate)
        {
            var windows = instrument == null
                ? Array.Empty<MarketSessionWindow>()
                : MarketSessionResolver.GetTradingSessionWindows(instrument, marketDate);

            // Dates without session windows are skipped entirely, so their bars are never
            // classified, even when other dates do have a schedule.
            if (windows.Count == 0)
                continue;

            scheduleAvailable = true;
            expected += windows.Sum(CountExpectedBars);
            foreach (var bar in bars)
            {
                // Windows are half-open: a bar exactly at EndUtc is outside the window. The first
                // matching window wins.
                var window = windows.FirstOrDefault(candidate =>
                    bar.TimestampUtc >= candidate.StartUtc &&
                    bar.TimestampUtc < candidate.EndUtc);

                if (window == null)
                {
                    offSession++;
                    continue;
                }

                // Alignment is measured from the window's own start. For a window opening at
                // 09:30:00, a bar at 09:30:07 is off-grid (7 s is not a multiple of 5 s), while
                // one at 09:30:10 is on the grid.
                var offsetTicks = (bar.TimestampUtc - window.StartUtc).Ticks;
                if (offsetTicks % BarInterval.Ticks != 0)
                {
                    offGrid++;
                    continue;
                }

                if (!bar.IsValid)
                {
                    invalid++;
                    continue;
                }

                complete++;
            }
        }

        // Without any schedule, only validity can be judged, so every stored bar is checked just
        // for that.
        if (!scheduleAvailable)
        {
            foreach (var bar in accumulator.Bars.Values.Select(bucket => bucket.Value))
            {
                if (!bar.IsValid)
                    invalid++;
            }
        }

        // For example, a 09:30–16:00 window expects 23,400 s / 5 = 4,680 bars. With 4,675 complete
        // bars, missing is 5. Extra complete bars never make missing negative.
        var missing = scheduleAvailable ? Math.Max(0, expected - complete) : 0;
        var orderedTimestamps = accumulator.Bars.Keys.Order().ToArray();
        var cadence = ComputeCadence(orderedTimestamps);
        // Status precedence: invalid or conflicting bars mean Incomplete even without a schedule.
        // Then no schedule means Unknown. Then off-session, off-grid or missing bars mean
        // Incomplete. Duplicates alone still count as complete, but are flagged.
        var status = invalid > 0 || accumulator.ConflictingBars > 0
            ? ReplayCoverageStatus.Incomplete
            : !scheduleAvailable
                ? ReplayCoverageStatus.Unknown
                : offSession > 0 || offGrid > 0
                    ? ReplayCoverageStatus.Incomplete
                    : missing > 0
                        ? ReplayCoverageStatus.Incomplete
                        : accumulator.DuplicateBars > 0
                            ? ReplayCoverageStatus.CompleteWithDuplicates
                            : ReplayCoverageStatus.Complete;

        // The no-schedule text reports BarEvents, which includes duplicates, rather than unique
        // bars.
        var detail = scheduleAvailable
            ? $"5 sec bars: {complete:N0}/{expected:N0}; missing {missing:N0}; duplicates {accumulator.DuplicateBars:N0}."
            : $"No TradingHours schedule was available for the observed market date; {accumulator.BarEvents:N0} live bars and {accumulator.DuplicateBars:N0} duplicates were observed, so completeness is not verifiable.";

        if (offSession > 0)
            detail += $" Outside session: {offSession:N0}.";
        if (offGrid > 0)
            detail += $" Off-grid timestamps: {offGrid:N0}.";
        if (invalid > 0)
            detail += $" Invalid bars: {invalid:N0}.";
        if (accumulator.ConflictingBars > 0)
            detail += $" Conflicting corrections: {accumulator.ConflictingBars:N0}.";
        if (accumulator.ContextBarEvents > 0)
            detail += $" Warm-up bars ignored: {accumulator.ContextBarEvents:N0}.";

        return new ReplayInstrumentCoverage
        {
            InstrumentKey = accumulator.InstrumentKey,
            DisplaySymbol = displaySymbol,
            MarketDates = marketDates,
            BarEvents = accumulator.BarEvents,
            ContextBarEvents = accumulator.ContextBarEvents,
            UniqueBars = accumulator.Bars.Count,
            DuplicateBars = accumulator.DuplicateBars,
            ConflictingBars = accumulator.ConflictingBars,
            ExpectedBars = scheduleAvailable ? expected : null,
            MissingBars = missing,
            OutOfSessionBars = offSession,
            OffGridBars = offGrid,
            InvalidBars = invalid,
            TradePrints = accumulator.TradePrints,
            ContextTradePrints = accumulator.ContextTradePrints,
            QuoteEvents = accumulator.QuoteEvents,
            ContextQuoteEvents = accumulator.ContextQuoteEvents,
            DominantIntervalSeconds = cadence.DominantIntervalSeconds,
            CadenceAnomalies = cadence.Anomalies,
            FirstBarUtc = orderedTimestamps.Length == 0 ? null : orderedTimestamps[0],
            LastBarUtc = orderedTimestamps.Length == 0 ? null : orderedTimestamps[^1],
            Status = status,
            Detail = detail
        };
    }

    /// <summary>
    /// Returns the most common positive gap between consecutive unique timestamps, with ties going
    /// to the smaller gap, plus how many gaps differ from it. For example, timestamps at 0, 5, 10
    /// and 20 s give gaps 5, 5 and 10, so the dominant gap is 5 with 1 anomaly.
    /// </summary>
    private static (double? DominantIntervalSeconds, long Anomalies) ComputeCadence(
        IReadOnlyList<DateTimeOffset> timestamps)
    {
        if (timestamps.Count < 2)
            return (null, 0);

        var intervals = timestamps.Zip(timestamps.Skip(1))
            .Select(pair => (pair.Second - pair.First).TotalSeconds)
            .Where(seconds => seconds > 0)
            .ToArray();
        if (intervals.Length == 0)
            return (null, 0);

        var dominant = intervals
            .GroupBy(value => value)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .First()
            .Key;

        return (dominant, intervals.LongCount(value => value != dominant));
    }

    /// <summary>
    /// Integer division floors partial intervals: a 12-second window expects 2 bars. A reversed
    /// window expects 0.
    /// </summary>
    private static long CountExpectedBars(MarketSessionWindow window)
        => Math.Max(0, (window.EndUtc - window.StartUtc).Ticks / BarInterval.Ticks);

    /// <summary>
    /// Accepts exactly two space-separated tokens, such as "5 secs" or "5.0 seconds". "5secs" and
    /// "5 min" are rejected. A null argument throws on Split.
    /// </summary>
    private static bool IsFiveSecond(string barSize)
    {
        var parts = barSize.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 &&
               parts[0] is "5" or "5.0" &&
               parts[1].StartsWith("sec", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The event's own key wins when it is not blank. Otherwise the first non-null payload key is
    /// used. An empty but non-null payload key ends the chain, and Observe then drops the event.
    /// </summary>
    private static string ResolveInstrumentKey(ReplayEvent item)
        => !string.IsNullOrWhiteSpace(item.InstrumentKey)
            ? item.InstrumentKey
            : item.Bar?.InstrumentKey
              ?? item.HistoricalBar?.InstrumentKey
              ?? item.Quote?.InstrumentKey
              ?? item.Trade?.InstrumentKey
              ?? item.Depth?.InstrumentKey
              ?? string.Empty;

    /// <summary>
    /// Fetch-or-create: the first lookup of a key adds a new accumulator to the dictionary.
    /// </summary>
    private static InstrumentAccumulator Get(
        Dictionary<string, InstrumentAccumulator> accumulators,
        string key)
    {
        if (!accumulators.TryGetValue(key, out var accumulator))
        {
            accumulator = new InstrumentAccumulator(key);
            accumulators[key] = accumulator;
        }

        return accumulator;
    }

    private sealed class InstrumentAccumulator
    {
        public InstrumentAccumulator(string instrumentKey)
        {
            InstrumentKey = instrumentKey;
        }

        public string InstrumentKey { get; }
        public ReplayInstrument? Definition { get; set; }
        /// <summary>
        /// One entry per timestamp. Its size is the unique-bar count, and later bars at the same
        /// timestamp replace earlier ones.
        /// </summary>
        public Dictionary<DateTimeOffset, BarBucket> Bars { get; } = new();
        public decimal? Low { get; private set; }
        public decimal? High { get; private set; }
        public long BarEvents { get; private set; }
        public long ContextBarEvents { get; set; }
        public long DuplicateBars { get; private set; }
        public long ConflictingBars { get; private set; }
        public long QuoteEvents { get; set; }
        public long TradePrints { get; set; }
        public long ContextQuoteEvents { get; set; }
        public long ContextTradePrints { get; set; }

        /// <summary>
        /// Price observations alone do not count as evidence. Only counted quotes, trade prints or
        /// bars do.
        /// </summary>
        public bool HasEvidence =>
            BarEvents > 0 ||
            ContextBarEvents > 0 ||
            QuoteEvents > 0 ||
            ContextQuoteEvents > 0 ||
            TradePrints > 0 ||
            ContextTradePrints > 0;

        /// <summary>
        /// Non-positive prices are ignored on each side independently, so a zero low can still
        /// leave the high to widen.
        /// </summary>
        public void ObservePrice(decimal low, decimal high)
        {
            if (low > 0)
                Low = Low == null ? low : Math.Min(Low.Value, low);
            if (high > 0)
                High = High == null ? high : Math.Max(High.Value, high);
        }

        /// <summary>
        /// Every stored bar raises BarEvents. A repeated timestamp also counts as a duplicate, and
        /// as a conflict when any field differs by record equality. The newest bar is always kept.
        /// </summary>
        public void AddBar(BarSample bar)
        {
            BarEvents++;
            if (!Bars.TryGetValue(bar.TimestampUtc, out var observed))
            {
                Bars[bar.TimestampUtc] = new BarBucket(bar);
                return;
            }

            DuplicateBars++;
            if (!observed.Value.Equals(bar))
                ConflictingBars++;

            Bars[bar.TimestampUtc] = observed with { Value = bar };
        }
    }

    private sealed record BarBucket(BarSample Value);

    private sealed record BarSample(
        DateTimeOffset TimestampUtc,
        decimal Open,
        decimal High,
        decimal Low,
        decimal Close,
        decimal Wap,
        long Volume,
        int TradeCount)
    {
        /// <summary>
        /// A bar is valid when open, close and low are positive, open and close lie within [low,
        /// high], and volume and trade count are not negative. High is positive because it must be
        /// at least the positive low.
        /// </summary>
        public bool IsValid =>
            Open > 0 && Close > 0 && Low > 0 &&
            High >= Low && Open >= Low && Open <= High && Close >= Low && Close <= High &&
            Volume >= 0 && TradeCount >= 0;
    }
}
