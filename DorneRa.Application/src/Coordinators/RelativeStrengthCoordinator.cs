/*
 * Keeps per-instrument Base100 minute indexes for the current market date and turns a
 * source/benchmark pair into a relative-strength snapshot. Realtime bars go through
 * ApplyRealtimeBar into an index per normalized key. Compute resolves the benchmark relation,
 * picks an anchor from the source's security type and currency, runs the calculator and caches the
 * result per source key. Missing indexes or anchor bars lead to backfill requests, which are
 * queued only once their window has closed. The index and result caches are emptied by the first
 * call that sees a new market date.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed class RelativeStrengthCoordinator
{
    /// <summary>
    /// One zone serves both to derive the market date and as the zone of every anchor SelectAnchor
    /// returns; MarketZone is resolved once, when the type is initialized.
    /// </summary>
    private const string LegacyTimeZoneId = "Europe/Paris";
    private static readonly TimeZoneInfo MarketZone = WorkspaceTimeZone.Resolve(LegacyTimeZoneId);
    private readonly Base100RelativeStrengthCalculator _calculator;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Null until the first SelectIndexDate call; afterwards it is the market date that the
    /// contents of _indexes and _computed belong to.
    /// </summary>
    private DateOnly? _indexDate;
    /// <summary>
    /// All four maps compare keys case-insensitively, and callers store upper-cased, trimmed keys
    /// through NormalizeKey.
    /// </summary>
    private readonly Dictionary<string, ResolvedInstrument> _instruments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BenchmarkRelation> _benchmarks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Base100MinuteIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Result cache keyed by source instrument key; any change to instruments, benchmarks or the
    /// date clears all of it rather than single entries.
    /// </summary>
    private readonly Dictionary<string, ComputedSeries> _computed = new(StringComparer.OrdinalIgnoreCase);

    public RelativeStrengthCoordinator(Base100RelativeStrengthCalculator? calculator = null, Base100AnchorBackfillQueue? anchorBackfillQueue = null, Func<DateTimeOffset>? utcNow = null)
    {
        _calculator = calculator ?? new Base100RelativeStrengthCalculator();
        AnchorBackfillQueue = anchorBackfillQueue ?? new Base100AnchorBackfillQueue();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public Base100AnchorBackfillQueue AnchorBackfillQueue { get; }
    public DateOnly CurrentMarketDate => MarketDate(_utcNow());

    /// <summary>
    /// The converted value's offset is dropped before taking the date, so 23:30 UTC on a summer day
    /// becomes 01:30 in Paris and yields the next calendar date.
    /// </summary>
    private static DateOnly MarketDate(DateTimeOffset timestamp) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(timestamp, MarketZone).DateTime);

    /// <summary>
    /// The first call always clears, because the null _indexDate never equals a date, and every
    /// later date change discards that day's bars and results.
    /// </summary>
    private DateOnly SelectIndexDate(DateTimeOffset now)
    {
        var date = MarketDate(now);
        if (_indexDate != date)
        {
            _indexes.Clear();
            _computed.Clear();
            _indexDate = date;
        }
        return date;
    }

    /// <summary>
    /// A changed contract identity (ConId, currency, security type or expiry) invalidates the
    /// stored bars, so that key's index is dropped. Any other difference under != only clears the
    /// result cache, which keeps minute data but forces recomputation.
    /// </summary>
    public void EnsureInstrument(ResolvedInstrument instrument)
    {
        if (_instruments.TryGetValue(instrument.StableKey, out var existing) &&
            (existing.ConId != instrument.ConId || existing.Currency != instrument.Currency ||
             existing.SecurityType != instrument.SecurityType || existing.LastTradeDateOrContractMonth != instrument.LastTradeDateOrContractMonth))
        {
            _indexes.Remove(instrument.StableKey);
            _computed.Clear();
        }
        if (!_instruments.TryGetValue(instrument.StableKey, out var current) || current != instrument)
        {
            _computed.Clear();
        }
        _instruments[instrument.StableKey] = instrument;
    }

    public void RemoveMissing(IEnumerable<string> keys)
    {
        // Incoming keys are trimmed and upper-cased the same way NormalizeKey does, so differently
        // cased or padded keys still match stored ones.
        var desired = new HashSet<string>(keys.Select(key => key.Trim().ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
        foreach (var key in _instruments.Keys.Where(key => !desired.Contains(key)).ToArray())
        {
            _instruments.Remove(key);
            _indexes.Remove(key);
            _computed.Clear();
        }
        // Benchmarks are keyed by source instrument, so a relation is dropped when its source is
        // no longer wanted, even if the benchmark still is.
        foreach (var key in _benchmarks.Keys.Where(key => !desired.Contains(key)).ToArray())
        {
            _benchmarks.Remove(key);
        }
    }

    /// <summary>
    /// Replaces every relation at once; entries with a blank source key are skipped, and when two
    /// relations normalize to the same source key the later one wins.
    /// </summary>
    public void SetBenchmarks(IEnumerable<BenchmarkRelation> relations)
    {
        _benchmarks.Clear();
        _computed.Clear();
        foreach (var relation in relations.Where(relation => !string.IsNullOrWhiteSpace(relation.SourceInstrumentKey)))
        {
            _benchmarks[NormalizeKey(relation.SourceInstrumentKey)] = relation with
            {
                SourceInstrumentKey = NormalizeKey(relation.SourceInstrumentKey),
                BenchmarkInstrumentKey = NormalizeKey(relation.BenchmarkInstrumentKey)
            };
        }
    }

    public void ApplyRealtimeBar(RealtimeBarSnapshot bar)
        => ApplyRealtimeBar(bar, _utcNow());

    /// <summary>
    /// A bar is dropped when its key is blank, when it is stamped after receivedAt, or when it
    /// falls on a different market date than the index, so each index only ever holds one day's
    /// bars.
    /// </summary>
    private void ApplyRealtimeBar(RealtimeBarSnapshot bar, DateTimeOffset receivedAt)
    {
        var indexDate = SelectIndexDate(receivedAt);
        var key = NormalizeKey(bar.InstrumentKey);
        if (string.IsNullOrWhiteSpace(key) || bar.TimestampUtc > receivedAt || MarketDate(bar.TimestampUtc) != indexDate)
        {
            return;
        }
        if (!_indexes.TryGetValue(key, out var index))
        {
            // Indexes are created lazily on the first accepted bar for a key.
            _indexes[key] = index = Base100MinuteIndex.ForMarketDate(indexDate, LegacyTimeZoneId, _calculator);
        }
        // The bar is copied only when its key needs normalizing, so index entries always carry the
        // same key as the dictionary.
        index.Add(bar.InstrumentKey == key ? bar : bar with { InstrumentKey = key });
    }

    public void ApplyRealtimeBars(IEnumerable<RealtimeBarSnapshot> incomingBars)
    {
        // One receive time is taken for the whole batch, so every bar is checked against the same
        // clock and market date.
        var receivedAt = _utcNow();
        foreach (var bar in incomingBars)
        {
            ApplyRealtimeBar(bar, receivedAt);
        }
    }

    public RuntimeRelativeStrengthSnapshot Compute(InstrumentRuntimeState sourceState)
    {
        var now = _utcNow();
        var indexDate = SelectIndexDate(now);
        var instrumentKey = sourceState.Instrument.StableKey;
        // The source needs no entry in _instruments, but the benchmark does; without a relation, a
        // benchmark key or a registered benchmark, nothing can be computed.
        if (!_benchmarks.TryGetValue(instrumentKey, out var relation) ||
            string.IsNullOrWhiteSpace(relation.BenchmarkInstrumentKey) ||
            !_instruments.TryGetValue(relation.BenchmarkInstrumentKey, out var benchmarkInstrument))
        {
            return RuntimeRelativeStrengthSnapshot.Unavailable;
        }

        // With no bars yet for either side, backfill is requested for both keys, because no series
        // exists to show which side lacks its anchor.
        if (!_indexes.TryGetValue(instrumentKey, out var sourceIndex) ||
            !_indexes.TryGetValue(relation.BenchmarkInstrumentKey, out var benchmarkIndex))
        {
            var anchor = SelectAnchor(sourceState.Instrument, benchmarkInstrument);
            EnqueueMissingAnchors(anchor, instrumentKey, relation.BenchmarkInstrumentKey);
            return RuntimeRelativeStrengthSnapshot.Missing(
                relation.BenchmarkInstrumentKey,
                ResolveBenchmarkDisplaySymbol(relation, benchmarkInstrument),
                $"Awaiting archived/live realtime bars for Base100 anchor {anchor.Id}.");
        }

        var selectedAnchor = SelectAnchor(sourceState.Instrument, benchmarkInstrument);
        var sourceMinutes = sourceIndex.Minutes;
        var benchmarkMinutes = benchmarkIndex.Minutes;
        // A cached result is reused only if the date, anchor and both index revisions match, the
        // clock has not gone backwards, and no stored bar is newer than the computation time. That
        // last check matters because bars later than that time were filtered out when computing.
        if (_computed.TryGetValue(instrumentKey, out var computed) &&
            computed.Date == indexDate && computed.Anchor == selectedAnchor &&
            computed.SourceRevision == sourceIndex.Revision && computed.BenchmarkRevision == benchmarkIndex.Revision &&
            now >= computed.ComputedAt && (sourceMinutes.Count == 0 || sourceMinutes[^1].TimestampUtc <= computed.ComputedAt) &&
            (benchmarkMinutes.Count == 0 || benchmarkMinutes[^1].TimestampUtc <= computed.ComputedAt))
        {
            // Reusing a pending result still retries backfill, since a request rejected earlier
            // because its window was open may now be accepted.
            if (computed.MissingSeries is { } cachedMissing)
            {
                EnqueueMissingAnchors(cachedMissing, selectedAnchor, instrumentKey, relation.BenchmarkInstrumentKey);
            }
            return computed.Snapshot;
        }

        // Bars stamped after now are excluded, so a result computed at time T matches the cache
        // check on ComputedAt above.
        var series = _calculator.ComputeRelativeStrengthFromMinuteBars(
            sourceMinutes.Where(bar => bar.TimestampUtc <= now),
            benchmarkMinutes.Where(bar => bar.TimestampUtc <= now),
            selectedAnchor,
            indexDate);
        // A pending result is cached together with its series so that later cache hits can
        // re-enqueue exactly the sides whose anchor was not found.
        if (!series.IsReady || series.Points.Count == 0)
        {
            EnqueueMissingAnchors(series, selectedAnchor, instrumentKey, relation.BenchmarkInstrumentKey);
            var pendingSnapshot = RuntimeRelativeStrengthSnapshot.Missing(
                relation.BenchmarkInstrumentKey,
                ResolveBenchmarkDisplaySymbol(relation, benchmarkInstrument),
                string.IsNullOrWhiteSpace(series.MissingDataMessage) ? $"Awaiting Base100 anchor {selectedAnchor.Id}." : series.MissingDataMessage);
            _computed[instrumentKey] = new ComputedSeries(indexDate, selectedAnchor, sourceIndex.Revision, benchmarkIndex.Revision, now, pendingSnapshot, series);
            return pendingSnapshot;
        }

        // The last point supplies the headline values; the full point list travels with the
        // snapshot.
        var latest = series.Points[^1];
        var snapshot = new RuntimeRelativeStrengthSnapshot
        {
            IsAvailable = true,
            BenchmarkInstrumentKey = relation.BenchmarkInstrumentKey,
            BenchmarkDisplaySymbol = ResolveBenchmarkDisplaySymbol(relation, benchmarkInstrument),
            Anchor = selectedAnchor,
            TimestampUtc = latest.TimestampUtc,
            MarketTimestamp = latest.MarketTimestamp,
            SourceBase100 = latest.SourceBase100,
            BenchmarkBase100 = latest.BenchmarkBase100,
            Delta = latest.Delta,
            IsDeltaHigh = latest.IsDeltaHigh,
            IsDeltaLow = latest.IsDeltaLow,
            Points = series.Points,
            Status = $"Base100 {selectedAnchor.Label} · {indexDate:yyyy-MM-dd}"
        };
        _computed[instrumentKey] = new ComputedSeries(indexDate, selectedAnchor, sourceIndex.Revision, benchmarkIndex.Revision, now, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Backfill is requested only for the side whose series reports no anchor bar.
    /// </summary>
    private void EnqueueMissingAnchors(RelativeStrengthSeries series, Base100Anchor anchor, string sourceKey, string benchmarkKey)
    {
        if (!series.SourceSeries.AnchorFound)
        {
            TryEnqueueMissingAnchor(sourceKey, anchor);
        }
        if (!series.BenchmarkSeries.AnchorFound)
        {
            TryEnqueueMissingAnchor(benchmarkKey, anchor);
        }
    }

    private void EnqueueMissingAnchors(Base100Anchor anchor, string sourceKey, string benchmarkKey)
    {
        TryEnqueueMissingAnchor(sourceKey, anchor);
        TryEnqueueMissingAnchor(benchmarkKey, anchor);
    }

    /// <summary>
    /// The market date for the request is today's date in the anchor's own zone, not the
    /// coordinator's cached index date.
    /// </summary>
    private void TryEnqueueMissingAnchor(string instrumentKey, Base100Anchor anchor)
    {
        if (string.IsNullOrWhiteSpace(instrumentKey))
        {
            return;
        }
        var zone = WorkspaceTimeZone.Resolve(anchor.TimeZoneId);
        var localNow = TimeZoneInfo.ConvertTime(_utcNow().ToUniversalTime(), zone);
        var marketDate = DateOnly.FromDateTime(localNow.DateTime);
        TryEnqueueMissingAnchor(instrumentKey, anchor, marketDate);
    }

    private void TryEnqueueMissingAnchor(string instrumentKey, Base100Anchor anchor, DateOnly marketDate)
    {
        var zone = WorkspaceTimeZone.Resolve(anchor.TimeZoneId);
        // For example, an anchor at 15:30:55 on a winter date in Paris gets an offset of +01:00
        // and becomes 14:30:55 UTC.
        var localMoment = marketDate.ToDateTime(anchor.LocalTime);
        var offset = zone.GetUtcOffset(localMoment);
        var anchorTimeUtc = new DateTimeOffset(localMoment, offset).ToUniversalTime();
        var now = _utcNow().ToUniversalTime();
        var request = Base100AnchorBackfillRequest.Create(
            instrumentKey,
            anchor,
            marketDate,
            anchorTimeUtc,
            now,
            AnchorBackfillQueue.Options);

        if (now < request.EndTimestampUtc)
        {
            // The requested window has not closed yet; retry when time advances.
            return;
        }

        AnchorBackfillQueue.TryEnqueue(request);
    }

    /// <summary>
    /// Rules are checked in order: USD stocks, then any other stock, then everything else. The
    /// benchmark only changes the label of the last case, so a EUR-quoted STK source gets the
    /// 09:00:55 anchor whatever its benchmark.
    /// </summary>
    private static Base100Anchor SelectAnchor(ResolvedInstrument source, ResolvedInstrument benchmark)
    {
        if (IsStock(source) && source.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase))
        {
            return new Base100Anchor { Id = "usd-ym-1530", Label = "USD stock vs YM 15:30", LocalTime = new TimeOnly(15, 30, 55), TimeZoneId = LegacyTimeZoneId };
        }
        if (IsStock(source))
        {
            return new Base100Anchor { Id = "sbf-fce-0900", Label = "French stock vs FCE 09:00", LocalTime = new TimeOnly(9, 0, 55), TimeZoneId = LegacyTimeZoneId };
        }
        return new Base100Anchor
        {
            Id = "fce-ym-0800",
            Label = IsFuture(source) || IsFuture(benchmark) ? "FCE vs YM 08:00" : "Market benchmark 08:00",
            LocalTime = new TimeOnly(8, 0, 55),
            TimeZoneId = LegacyTimeZoneId
        };
    }

    private static bool IsStock(ResolvedInstrument instrument) => instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase);

    private static bool IsFuture(ResolvedInstrument instrument) => instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Callers must pass a non-null key, since Trim is called directly on it.
    /// </summary>
    private static string NormalizeKey(string instrumentKey) => instrumentKey.Trim().ToUpperInvariant();

    /// <summary>
    /// A non-blank display symbol on the relation overrides the benchmark instrument's own symbol.
    /// </summary>
    private static string ResolveBenchmarkDisplaySymbol(BenchmarkRelation relation, ResolvedInstrument benchmarkInstrument)
        => string.IsNullOrWhiteSpace(relation.BenchmarkDisplaySymbol)
            ? benchmarkInstrument.DisplaySymbol
            : relation.BenchmarkDisplaySymbol;

    /// <summary>
    /// MissingSeries is set only for pending results, which lets cache hits in Compute tell them
    /// apart and retry backfill.
    /// </summary>
    private sealed record ComputedSeries(
        DateOnly Date,
        Base100Anchor Anchor,
        long SourceRevision,
        long BenchmarkRevision,
        DateTimeOffset ComputedAt,
        RuntimeRelativeStrengthSnapshot Snapshot,
        RelativeStrengthSeries? MissingSeries = null);
}
