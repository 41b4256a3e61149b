/*
 * Tracks how much of each quoted size is still unused after simulated fills, per instrument and
 * per side-and-price level, during a replay. Observe must first see a quote event before
 * Available, Limit or Consume are asked about that same event. Bind merges books when an
 * instrument gains a new identity. The counters feed Statistics until Reset clears everything.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Maintains simulated residual displayed-size capacity at one replay cursor without reading live venue depth.</summary>
public sealed class SimulatedDisplayedLiquidity
{
    private readonly BacktestLiquidityPolicy _policy;
    /// <summary>
    /// Counters: sides observed, sides whose size repeated, stale sides (two per rejected quote)
    /// and Limit calls that had to cut the request.
    /// </summary>
    private long _observations, _unchanged, _stale, _constrained;
    public SimulatedDisplayedLiquidity(BacktestLiquidityPolicy? policy = null)
    {
        // A null policy falls back to ObservedCapacityV1, and a cast integer outside the enum is
        // rejected.
        _policy = policy ?? BacktestLiquidityPolicy.ObservedCapacityV1; if (!Enum.IsDefined(_policy)) throw new ArgumentException("Unsupported displayed-liquidity policy.", nameof(policy));
    }
    public BacktestLiquidityPolicy Policy => _policy;
    /// <summary>
    /// Distinct counts each Book object once, even if it can be reached under more than one key.
    /// </summary>
    public SimulatedLiquidityStatistics Statistics => new(_policy, _observations, _unchanged, _stale, _constrained, _books.Values.Distinct().Sum(book => book.Levels.Count));
    public void Reset() { _books.Clear(); _identities.Clear(); _observations = _unchanged = _stale = _constrained = 0; }
    public void Bind(ResolvedInstrument instrument)
    {
        // A positive ConId gives an IB identity. Any other instrument gets the same upper-cased
        // KEY form that Identity returns by default.
        var stable = instrument.StableKey; var identity = instrument.ConId > 0 ? $"IB:{instrument.ConId}" : "KEY:" + stable.ToUpperInvariant();
        var previous = Identity(stable);
        if (previous == identity) return;
        // Once an instrument has an IB identity, rebinding only re-points the alias and leaves the
        // book under the old identity.
        if (previous.StartsWith("IB:", StringComparison.Ordinal)) { _identities[stable] = identity; return; }
        if (_books.TryGetValue(previous, out var old))
        {
            if (!_books.TryGetValue(identity, out var current)) _books[identity] = old;
            else if (!ReferenceEquals(current, old)) { foreach (var (key, level) in old.Levels) { if (!current.Levels.TryGetValue(key, out var other)) current.Levels[key] = level; else { var newer = level.Sequence > other.Sequence ? level : other; var used = other.Displayed - other.Available + level.Displayed - level.Available; current.Levels[key] = newer with { Available = Math.Max(0m, newer.Displayed - used) }; } } if (old.LatestTimestamp > current.LatestTimestamp) current.LatestTimestamp = old.LatestTimestamp; }
            _books.Remove(previous);
        }
        // Aliases that resolved to the previous identity follow the new one, so no key still
        // points at the removed book.
        foreach (var alias in _identities.Where(pair => pair.Value == previous).Select(pair => pair.Key).ToArray()) _identities[alias] = identity;
        _identities[stable] = identity;
    }
    public void Observe(ReplayEvent item)
    {
        // Only live, unhalted, non-context quotes stamped no later than their availability time
        // update capacity.
        if (item.IsContext || item.Kind != ReplayEventKind.Quote || item.Quote is not { } quote || quote.TimestampUtc > item.AvailableAtUtc || quote.FeedState is not (null or InstrumentFeedStateKind.Live) || quote.HaltState != TradingHaltState.NotHalted) return;
        var key = Identity(item.InstrumentKey);
        if (!_books.TryGetValue(key, out var book)) _books[key] = book = new Book();
        // An older quote is dropped whole and counted once per side; an equal timestamp still
        // passes.
        if (quote.TimestampUtc < book.LatestTimestamp) { _stale += 2; return; }
        book.LatestTimestamp = quote.TimestampUtc;
        ObserveSide(book, item, "BID", quote.Bid, quote.BidSize); ObserveSide(book, item, "ASK", quote.Ask, quote.AskSize);
    }
    private void ObserveSide(Book book, ReplayEvent item, string side, decimal price, decimal size)
    {
        // Non-positive prices and negative sizes are skipped; a zero size is recorded.
        if (price <= 0 || size < 0) return;
        ++_observations; var levelKey = (side, price); var available = size;
        if (book.Levels.TryGetValue(levelKey, out var old))
        {
            // Replaying the same event again must not re-credit capacity, though it was already
            // counted as an observation.
            if (old.Sequence == item.Sequence && old.SourceRecordingId == item.SourceRecordingId) return;
            if (size == old.Displayed) ++_unchanged;
            // A change in displayed size shifts the remaining capacity by the same amount, floored
            // at zero. Displayed 100 with 40 left, then 120, gives 60, while 70 gives max(0, 40 -
            // 30) = 10. Any other policy takes the new size whole.
            if (_policy == BacktestLiquidityPolicy.ObservedCapacityV1) available = size >= old.Displayed ? old.Available + (size - old.Displayed) : Math.Max(0m, old.Available - (old.Displayed - size));
        }
        book.Levels[levelKey] = new Level(size, available, item.Sequence, item.SourceRecordingId);
    }
    /// <summary>Returns remaining unconsumed visible size at the current event's exact best quote.</summary>
    public decimal Available(ReplayEvent item, bool buy)
    {
        if (item.IsContext || item.Kind != ReplayEventKind.Quote || item.Quote is not { } quote || quote.TimestampUtc > item.AvailableAtUtc || quote.FeedState is not (null or InstrumentFeedStateKind.Live) || quote.HaltState != TradingHaltState.NotHalted) return 0;
        var price = buy ? item.Quote?.Ask : item.Quote?.Bid;
        // Capacity is reported only when the stored level came from this very event and its size
        // still matches the quote. Otherwise the result is zero.
        if (price is not { } bestPrice || !_books.TryGetValue(Identity(item.InstrumentKey), out var book)
            || item.Quote.TimestampUtc != book.LatestTimestamp || !book.Levels.TryGetValue((buy ? "ASK" : "BID", bestPrice), out var level)
            || level.Sequence != item.Sequence || level.SourceRecordingId != item.SourceRecordingId || level.Displayed != (buy ? quote.AskSize : quote.BidSize)) return 0;
        return level.Available;
    }
    /// <summary>Caps a requested quantity at the remaining visible size.</summary>
    public decimal Limit(ReplayEvent item, bool buy, decimal requested)
    {
        if (requested < 0) throw new ArgumentOutOfRangeException(nameof(requested));
        var available = Available(item, buy);
        if (requested > available) ++_constrained;
        return Math.Min(requested, available);
    }
    /// <summary>Consumes visible size at the current event's exact best quote.</summary>
    public SimulatedLiquidityConsumption Consume(ReplayEvent item, bool buy, decimal quantity)
    {
        // Available is above zero only when the book and level exist, so the dictionary reads
        // below cannot miss.
        var available = Available(item, buy); if (quantity <= 0 || quantity > available) throw new InvalidOperationException("A fill cannot exceed the unconsumed displayed capacity of its current quote.");
        var identity = Identity(item.InstrumentKey); var side = buy ? "ASK" : "BID"; var price = buy ? item.Quote!.Ask : item.Quote!.Bid;
        var book = _books[identity]; var level = book.Levels[(side, price)]; var after = available - quantity; book.Levels[(side, price)] = level with { Available = after };
        return new SimulatedLiquidityConsumption(_policy, identity, side, price, item.Sequence, item.SourceRecordingId, item.Quote!.TimestampUtc, level.Displayed, available, quantity, after) { QuoteComponents = item.Quote.Components };
    }
    private string Identity(string key) => _identities.GetValueOrDefault(key, "KEY:" + key.ToUpperInvariant());
    private readonly Dictionary<string, Book> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _identities = new(StringComparer.OrdinalIgnoreCase);
    private sealed class Book { public DateTimeOffset LatestTimestamp; public Dictionary<(string Side, decimal Price), Level> Levels { get; } = []; }
    private sealed record Level(decimal Displayed, decimal Available, long Sequence, string SourceRecordingId);
}
