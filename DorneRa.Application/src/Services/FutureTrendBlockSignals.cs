/*
 * Turns replay bar events into relative-strength decisions between a source and a benchmark
 * instrument, one decision per block of 13 live source bars. OnEvent records benchmark closes by
 * bar timestamp and collects source bars. When the 13th bar arrives, it looks up benchmark closes
 * at the block's first and last timestamps and passes them to Evaluate. With a positive benchmark
 * wait, a block missing either close is parked until later benchmark bars fill it or its deadline
 * passes; OnEvent or ExpirePending detects the deadline. Reset clears the block, the parked block
 * and the benchmark history.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class FutureTrendBlockSignals
{
    public const string Version = "legacy-13-bar-blocks-v1";
    public const string AlignedVersion = "desk-13-bar-alignment-v1";

    private readonly string _sourceKey;
    private readonly string _benchmarkKey;
    private readonly TimeZoneInfo _zone;
    private readonly TimeOnly _start;
    private readonly TimeOnly _end;
    private readonly IBenchmarkPriceIndex? _benchmarkIndex;
    private readonly TimeSpan _benchmarkWait;
    /// <summary>
    /// Holds the source bars of the block being built; it is cleared when the 13th bar arrives, so
    /// it never exceeds 13 entries.
    /// </summary>
    private readonly List<RealtimeBarSnapshot> _block = new(13);
    /// <summary>
    /// Benchmark closes keyed by bar timestamp, filled only when no index is injected; TryAdd keeps
    /// the first close seen for a timestamp.
    /// </summary>
    private readonly Dictionary<DateTimeOffset, decimal> _benchmark = [];
    /// <summary>
    /// At most one parked block; before a newer block replaces it, OnEvent evaluates the older one.
    /// </summary>
    private PendingBlock? _pending;

    public FutureTrendBlockSignals(
        string sourceKey,
        string benchmarkKey,
        string timeZoneId,
        TimeOnly start,
        TimeOnly end,
        IBenchmarkPriceIndex? benchmarkIndex = null,
        TimeSpan? benchmarkWait = null)
    {
        // Keys are compared case-insensitively throughout, so 'ym' and 'YM' count as one
        // instrument and are rejected here.
        if (string.IsNullOrWhiteSpace(sourceKey)
            || string.IsNullOrWhiteSpace(benchmarkKey)
            || sourceKey.Equals(benchmarkKey, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose two different instruments.");

        _sourceKey = sourceKey;
        _benchmarkKey = benchmarkKey;
        _zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        _start = start;
        _end = end;
        _benchmarkIndex = benchmarkIndex;
        _benchmarkWait = benchmarkWait ?? TimeSpan.Zero;
        // Wait is bounded to 0–30 seconds inclusive; zero disables parking, so a block missing a
        // benchmark close is evaluated at once as MissingBenchmark.
        if ((_benchmarkWait < TimeSpan.Zero) || (_benchmarkWait > TimeSpan.FromSeconds(30)))
            throw new ArgumentOutOfRangeException(nameof(benchmarkWait));
    }

    /// <summary>
    /// A parked block reports 13 because its bars already left _block when it was parked.
    /// </summary>
    public int PendingBars => _pending is null ? _block.Count : 13;
    public bool AwaitingBenchmark => _pending is not null;
    public DateTimeOffset? BenchmarkDeadlineUtc => _pending?.DeadlineUtc;

    public void Reset()
    {
        _benchmarkIndex?.Reset();
        _block.Clear();
        _benchmark.Clear();
        _pending = null;
    }

    public FutureTrendDecision? ExpirePending(DateTimeOffset now, long sequence, FutureTrendEntryGate gate)
    {
        var pending = _pending;
        // Returns null until now reaches the deadline; the decision carries the caller's sequence
        // and now, and any still-missing close yields MissingBenchmark.
        if (pending is null || now < pending.DeadlineUtc)
            return null;

        _pending = null;
        return Evaluate(
            new ReplayEvent { Sequence = sequence, AvailableAtUtc = now },
            pending.First, pending.Last, pending.BenchmarkFirst, pending.BenchmarkLast, gate);
    }

    public FutureTrendDecision? OnEvent(ReplayEvent item, FutureTrendEntryGate gate)
    {
        FutureTrendDecision? timedOut = null;
        // A dead feed discards the parked block without any decision.
        if (_pending is not null && !gate.FeedAlive) _pending = null;
        var pending = _pending;
        // An event at or past the deadline first settles the parked block and is then still
        // processed below.
        if (pending is not null && item.AvailableAtUtc >= pending.DeadlineUtc)
        {
            timedOut = Evaluate(
                item, pending.First, pending.Last,
                pending.BenchmarkFirst, pending.BenchmarkLast, gate);
            _pending = null;
        }

        // With waiting enabled, a bar is accepted only once 5 seconds have passed since its
        // timestamp: stamped 10:00:00, it is dropped at 10:00:04 and kept at 10:00:05.
        if (item.Kind is not (ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar) ||
            item.Bar is not { } bar ||
            !TradePricePolicy.IsEligible(bar) ||
            bar.TimestampUtc > item.AvailableAtUtc ||
            (_benchmarkWait > TimeSpan.Zero && bar.TimestampUtc.AddSeconds(5) > item.AvailableAtUtc))
            return timedOut;

        // Every accepted benchmark bar, historical or context included, feeds the lookup; only
        // live, non-context ones can complete a parked block.
        if (item.InstrumentKey.Equals(_benchmarkKey, StringComparison.OrdinalIgnoreCase))
        {
            if (_benchmarkIndex is null)
                _benchmark.TryAdd(bar.TimestampUtc, bar.Close);
            else
                _benchmarkIndex.AddFirst(bar.TimestampUtc, bar.Close);

            pending = _pending;
            if (pending is not null && !item.IsContext && item.Kind == ReplayEventKind.RealtimeBar)
            {
                // Each side is filled once, on an exact timestamp match; when both are set the
                // block is evaluated immediately.
                if (bar.TimestampUtc == pending.First.TimestampUtc
                    && pending.BenchmarkFirst is null)
                    pending = pending with { BenchmarkFirst = bar.Close };
                if (bar.TimestampUtc == pending.Last.TimestampUtc
                    && pending.BenchmarkLast is null)
                    pending = pending with { BenchmarkLast = bar.Close };
                _pending = pending;
                if (pending.BenchmarkFirst is not null && pending.BenchmarkLast is not null)
                {
                    _pending = null;
                    return Evaluate(
                        item, pending.First, pending.Last,
                        pending.BenchmarkFirst, pending.BenchmarkLast, gate);
                }
            }

            return timedOut;
        }

        // Only live, non-context source bars with positive volume join the block, and only while
        // the feed is alive.
        if (!item.InstrumentKey.Equals(_sourceKey, StringComparison.OrdinalIgnoreCase) ||
            item.IsContext ||
            item.Kind != ReplayEventKind.RealtimeBar ||
            bar.Volume <= 0 ||
            !gate.FeedAlive)
            return timedOut;

        _block.Add(bar);
        if (_block.Count < 13)
            return timedOut;

        var first = _block[0];
        var last = _block[^1];
        _block.Clear();
        var bmFirst = BenchmarkAt(first.TimestampUtc);
        var bmLast = BenchmarkAt(last.TimestampUtc);
        // A still-parked block is evaluated before being replaced so it is not dropped; the
        // deadline counts from the 13th bar's availability.
        if (_benchmarkWait > TimeSpan.Zero && (bmFirst is null || bmLast is null))
        {
            var previous = _pending;
            if (previous is not null && timedOut is null)
                timedOut = Evaluate(
                    item, previous.First, previous.Last,
                    previous.BenchmarkFirst, previous.BenchmarkLast, gate);
            _pending = new PendingBlock(first, last, bmFirst, bmLast, item.AvailableAtUtc + _benchmarkWait);
            return timedOut;
        }

        return Evaluate(item, first, last, bmFirst, bmLast, gate);
    }

    private FutureTrendDecision Evaluate(
        ReplayEvent item,
        RealtimeBarSnapshot first,
        RealtimeBarSnapshot last,
        decimal? benchmarkFirst,
        decimal? benchmarkLast,
        FutureTrendEntryGate gate)
    {
        // Starts as MissingBenchmark with no relative value or candidate and direction 0; later
        // checks overwrite only what they settle.
        var decision = new FutureTrendDecision(
            item.Sequence,
            item.AvailableAtUtc,
            first.TimestampUtc,
            last.TimestampUtc,
            first.Close,
            last.Close,
            benchmarkFirst,
            benchmarkLast,
            null,
            null,
            0,
            FutureTrendDecisionReason.MissingBenchmark,
            gate);
        if ((benchmarkFirst is null) || (benchmarkLast is null))
            return decision;
        if ((first.Close <= 0) ||
            (last.Close <= 0) ||
            (benchmarkFirst <= 0) ||
            (benchmarkLast <= 0))
            return decision with { Reason = FutureTrendDecisionReason.InvalidPrice };

        // Each instrument's last close as a percent of its first: source 100→101 gives 101 and
        // benchmark 200→201 gives 100.5, so relative is 0.5.
        var relative = (100m * last.Close / first.Close) -
                       (100m * benchmarkLast.Value / benchmarkFirst.Value);
        decision = decision with { RelativePercent = relative };

        // An unchanged close counts as up.
        var sourceUp = last.Close >= first.Close;
        var benchmarkUp = benchmarkLast >= benchmarkFirst;
        if (sourceUp != benchmarkUp)
            return decision with { Reason = FutureTrendDecisionReason.OpposedDirections };
        if (relative == 0)
            return decision with { Reason = FutureTrendDecisionReason.EqualPerformance };

        var direction = sourceUp ? 1 : -1;
        // Picks whichever moved further in the shared direction: source 100→98 (98) against
        // benchmark 200→199 (99.5) gives relative −1.5 and direction −1, so the product is 1.5 > 0
        // and the source is chosen.
        var candidate = (relative * direction > 0) ? _sourceKey : _benchmarkKey;
        decision = decision with { CandidateKey = candidate, Direction = direction };

        // Hours are judged at the event's availability time in the configured zone; bounds are
        // inclusive, and a start after end wraps midnight, so 22:00–02:00 includes 23:30.
        var local = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(item.AvailableAtUtc, _zone).DateTime);
        var inside = _start <= _end
            ? local >= _start && local <= _end
            : local >= _start || local <= _end;

        // The first failing gate in this order names the reason; the result is Signal only if all
        // pass.
        return decision with
        {
            Reason = !gate.TradingEnabled ? FutureTrendDecisionReason.TradingDisabled
                : !gate.StrategyEnabled ? FutureTrendDecisionReason.StrategyDisabled
                : gate.DailyLossHit ? FutureTrendDecisionReason.DailyLossHit
                : !gate.RiskValuationAvailable ? FutureTrendDecisionReason.IncompleteValuation
                : !inside ? FutureTrendDecisionReason.OutsideTradingHours
                : (gate.SourceSlotOccupied || gate.BenchmarkSlotOccupied)
                    ? FutureTrendDecisionReason.OccupiedSlot
                    : FutureTrendDecisionReason.Signal
        };
    }

    /// <summary>
    /// The dictionary is consulted when the index is absent or returns null.
    /// </summary>
    private decimal? BenchmarkAt(DateTimeOffset timestamp) =>
        _benchmarkIndex?.Find(timestamp)
        ?? (_benchmark.TryGetValue(timestamp, out var value) ? value : null);

    private sealed record PendingBlock(
        RealtimeBarSnapshot First,
        RealtimeBarSnapshot Last,
        decimal? BenchmarkFirst,
        decimal? BenchmarkLast,
        DateTimeOffset DeadlineUtc);
}
