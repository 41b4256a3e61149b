/*
 * Keeps a running quote for one instrument from separate price, size, string and generic broker
 * callbacks, and builds five-second trade bars from trade prints. The accumulator's Apply
 * overloads take a shared lock, route each tick by its field number into properties plus
 * per-component timestamps, and then return a full QuoteTick from Snapshot. Timestamped components
 * ignore ticks older than the last accepted one, so out-of-order callbacks cannot roll a value
 * back. TransactionBarBuilder parses semicolon-separated trade payloads into TradePrint records,
 * folds accepted prints into 5-second bars keyed by Unix seconds, and hands changed bars out
 * through CloseThrough.
 */
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;
namespace DorneRa.IB.Session;

/// <summary>Applies official API callbacks to the monotone quote state.</summary>
public sealed class OfficialQuoteAccumulator {
    /// <summary>
    /// Serialises every Apply call, so a snapshot never mixes fields from two half-applied ticks.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Holds the time of the last accepted tick for each component; a null entry means no time is
    /// recorded for it.
    /// </summary>
    QuoteComponentTimestamps _components = new();
    /// <summary>
    /// Newest tick time seen so far; Snapshot only moves it forward.
    /// </summary>
    DateTimeOffset _receivedAt;
    DateTimeOffset? _lastTradeTimestampUtc;
    QuoteLastSource _lastSource;
    /// <summary>
    /// Cumulative volume from the trade-stream string tick, reported as Volume in snapshots,
    /// separate from the broker volume field.
    /// </summary>
    long? _tradeStreamVolume;
    DateTimeOffset? _tradeStreamVolumeAt;
    public decimal Last { get; private set; }
    public decimal LastSize { get; private set; }
    public decimal Bid { get; private set; }
    public decimal Ask { get; private set; }
    public decimal BidSize { get; private set; }
    public decimal AskSize { get; private set; }
    public decimal? PreviousClose { get; private set; }
    public decimal? SessionHigh { get; private set; }
    public decimal? SessionLow { get; private set; }
    public decimal? Open { get; private set; }
    public decimal? Low13Week { get; private set; }
    public decimal? High13Week { get; private set; }
    public decimal? Low26Week { get; private set; }
    public decimal? High26Week { get; private set; }
    public decimal? Low52Week { get; private set; }
    public decimal? High52Week { get; private set; }
    public long? AverageVolume { get; private set; }
    public long Volume { get; private set; }
    public decimal? Shortable { get; private set; }
    public long? ShortableShares { get; private set; }

    public QuoteTick Apply(string instrumentKey, OfficialIbPriceTick tick) {
        lock (_gate) return ApplyCore(instrumentKey, tick);
    }

    QuoteTick ApplyCore(string instrumentKey, OfficialIbPriceTick tick) {
        switch (tick.Field) {
            case 1 or 66:
                // A bid older than the last accepted bid is dropped. The bid-size timestamp
                // survives only if the price is unchanged or the size is newer than this tick.
                // Example: bid 10.00 with size stamped at t=100, new bid 10.05 at t=101 clears the
                // size stamp, while BidSize keeps its old number.
                if (_components.Bid is { } bidAt && tick.TimestampUtc < bidAt) break;
                _components = _components with {
                    Bid = tick.TimestampUtc,
                    BidSize = Bid == tick.Price || _components.BidSize is { } bidSizeAt && bidSizeAt > tick.TimestampUtc
                        ? _components.BidSize : null
                };
                Bid = tick.Price;
                break;
            case 2 or 67:
                if (_components.Ask is { } askAt && tick.TimestampUtc < askAt) break;
                _components = _components with {
                    Ask = tick.TimestampUtc,
                    AskSize = Ask == tick.Price || _components.AskSize is { } askSizeAt && askSizeAt > tick.TimestampUtc
                        ? _components.AskSize : null
                };
                Ask = tick.Price;
                break;
            case 4 or 68:
                // Same rules as bid and ask, and it also records which of the two field groups
                // supplied the last price.
                if (_components.Last is { } lastAt && tick.TimestampUtc < lastAt) break;
                _components = _components with {
                    Last = tick.TimestampUtc,
                    LastSize = Last == tick.Price || _components.LastSize is { } lastSizeAt && lastSizeAt > tick.TimestampUtc
                        ? _components.LastSize : null
                };
                Last = tick.Price;
                _lastSource = tick.Field is 68 ? QuoteLastSource.IbDelayedLast : QuoteLastSource.IbLast;
                break;
            // Previous close and the week ranges below carry no timestamp, so the latest callback
            // wins whatever its time.
            case 9 or 75:
                PreviousClose = tick.Price;
                break;
            case 6 or 72:
                if (_components.SessionHigh is { } highAt && tick.TimestampUtc < highAt) break;
                _components = _components with { SessionHigh = tick.TimestampUtc };
                SessionHigh = tick.Price;
                break;
            case 7 or 73:
                if (_components.SessionLow is { } lowAt && tick.TimestampUtc < lowAt) break;
                _components = _components with { SessionLow = tick.TimestampUtc };
                SessionLow = tick.Price;
                break;
            case 14 or 76:
                if (_components.Open is { } openAt && tick.TimestampUtc < openAt) break;
                _components = _components with { Open = tick.TimestampUtc };
                Open = tick.Price;
                break;
            case 15: Low13Week = tick.Price; break;
            case 16: High13Week = tick.Price; break;
            case 17: Low26Week = tick.Price; break;
            case 18: High26Week = tick.Price; break;
            case 19: Low52Week = tick.Price; break;
            case 20: High52Week = tick.Price; break;
        }
        return Snapshot(instrumentKey, tick.TimestampUtc);
    }

    /// <summary>
    /// Stays Unknown until a halt field arrives, and any code outside 0 to 2 maps back to Unknown.
    /// </summary>
    public TradingHaltState HaltState { get; private set; } = TradingHaltState.Unknown;

    public QuoteTick Apply(string instrumentKey, OfficialIbSizeTick tick) {
        lock (_gate) return ApplyCore(instrumentKey, tick);
    }

    QuoteTick ApplyCore(string instrumentKey, OfficialIbSizeTick tick) {
        switch (tick.Field) {
            case 0 or 69:
                // A size is rejected if it is older than the last size or than the last price on
                // that side. Example: bid at t=101, then a size stamped t=100.5 is dropped,
                // because it belongs to the earlier price.
                if (_components.BidSize is { } bidSizeAt && tick.TimestampUtc < bidSizeAt) break;
                if (_components.Bid is { } bidPriceAt && tick.TimestampUtc < bidPriceAt) break;
                _components = _components with { BidSize = tick.TimestampUtc };
                BidSize = tick.Size;
                break;
            case 3 or 70:
                if (_components.AskSize is { } askSizeAt && tick.TimestampUtc < askSizeAt) break;
                if (_components.Ask is { } askPriceAt && tick.TimestampUtc < askPriceAt) break;
                _components = _components with { AskSize = tick.TimestampUtc };
                AskSize = tick.Size;
                break;
            case 5 or 71:
                if (_components.LastSize is { } lastSizeAt && tick.TimestampUtc < lastSizeAt) break;
                if (_components.Last is { } lastPriceAt && tick.TimestampUtc < lastPriceAt) break;
                _components = _components with { LastSize = tick.TimestampUtc };
                LastSize = tick.Size;
                break;
            case 8 or 74:
                if (_components.Volume is { } volumeAt && tick.TimestampUtc < volumeAt) break;
                _components = _components with { Volume = tick.TimestampUtc };
                // Broker-reported volume is kept apart from the trade-stream volume and is exposed
                // as BrokerReportedVolume.
                Volume = Convert.ToInt64(tick.Size);
                break;
            case 21: AverageVolume = Convert.ToInt64(tick.Size); break;
            case IBApi.TickType.SHORTABLE_SHARES: ShortableShares = Convert.ToInt64(tick.Size); break;
        }
        return Snapshot(instrumentKey, tick.TimestampUtc);
    }

    public QuoteTick Apply(string instrumentKey, OfficialIbStringTick tick) {
        lock (_gate) return ApplyCore(instrumentKey, tick);
    }

    QuoteTick ApplyCore(string instrumentKey, OfficialIbStringTick tick) {
        // Fields 45 and 88 set the last trade time from epoch seconds with no ordering check. An
        // unparsable or out-of-range value leaves the previous time in place.
        if (tick.Field is 45 or 88 && long.TryParse(tick.Value, out var epochSeconds))
            try {
                _lastTradeTimestampUtc = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
            } catch (ArgumentOutOfRangeException) { }
        if (tick.Field is IBApi.TickType.RT_TRD_VOLUME) {
            var parts = tick.Value.Split(';');
            // The payload must have at least four parts, with part 2 in milliseconds and part 3 a
            // whole non-negative cumulative volume that fits a long.
            if (parts.Length >= 4 && long.TryParse(parts[2], out var rtMs)
                && decimal.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rtVolume)
                && rtVolume >= 0 && rtVolume <= long.MaxValue && decimal.Truncate(rtVolume) == rtVolume)
                try {
                    var rtAt = DateTimeOffset.FromUnixTimeMilliseconds(rtMs);
                    // Accepted only if no more than 5 seconds after the tick's own time and not
                    // older than the last accepted stream time. Example: tick at 12:00:00 with a
                    // stream time of 12:00:06 is ignored.
                    if (rtAt <= tick.TimestampUtc.AddSeconds(5) && (_tradeStreamVolumeAt is null || rtAt >= _tradeStreamVolumeAt.Value)) {
                        _tradeStreamVolume = (long)rtVolume;
                        _tradeStreamVolumeAt = rtAt;
                    }
                } catch (ArgumentOutOfRangeException) { }
        }
        return Snapshot(instrumentKey, tick.TimestampUtc);
    }

    public QuoteTick Apply(string instrumentKey, OfficialIbGenericTick tick) {
        lock (_gate) return ApplyCore(instrumentKey, tick);
    }

    QuoteTick ApplyCore(string instrumentKey, OfficialIbGenericTick tick) {
        if (tick.Field is 49 or 90) {
            // A stale halt tick still returns a snapshot, so the caller gets a tick for every
            // callback.
            if (_components.HaltState is { } haltAt && tick.TimestampUtc < haltAt) return Snapshot(instrumentKey, tick.TimestampUtc);
            _components = _components with { HaltState = tick.TimestampUtc };
            HaltState = tick.Value switch { 0 => TradingHaltState.NotHalted, 1 => TradingHaltState.GeneralHalt, 2 => TradingHaltState.VolatilityHalt, _ => TradingHaltState.Unknown };
        } else if (tick.Field is IBApi.TickType.SHORTABLE) Shortable = StableNumerics.ToDecimal(tick.Value);
        return Snapshot(instrumentKey, tick.TimestampUtc);
    }

    /// <summary>
    /// Builds the outgoing quote from current state. Its timestamp is the newest tick time seen, so
    /// a late tick stamped 8s after one at 10s still yields 10s. Components.Volume is replaced by
    /// the trade-stream time, and the broker volume time moves to BrokerReportedVolumeAtUtc.
    /// </summary>
    QuoteTick Snapshot(string instrumentKey, DateTimeOffset timestampUtc) {
        if (timestampUtc > _receivedAt) _receivedAt = timestampUtc;
        return new() {
            InstrumentKey = instrumentKey, TimestampUtc = _receivedAt, Last = Last, LastSize = LastSize,
            Bid = Bid, Ask = Ask, BidSize = BidSize, AskSize = AskSize, PreviousClose = PreviousClose,
            SessionHigh = SessionHigh, SessionLow = SessionLow, Open = Open,
            Low13Week = Low13Week, High13Week = High13Week,
            Low26Week = Low26Week, High26Week = High26Week,
            Low52Week = Low52Week, High52Week = High52Week,
            AverageVolume = AverageVolume,
            BrokerReportedVolume = Volume,
            BrokerReportedVolumeAtUtc = _components.Volume,
            LastSource = _lastSource,
            Components = _components with { Volume = _tradeStreamVolumeAt },
            LastTradeTimestampUtc = _lastTradeTimestampUtc,
            Volume = _tradeStreamVolume ?? 0,
            Shortable = Shortable, ShortableShares = ShortableShares,
            HaltState = HaltState
        };
    }
}
/// <summary>
/// Builds 5-second bars for one instrument key. Prints before the start time are rejected, and only
/// the newest 256 bars are kept.
/// </summary>
public sealed class TransactionBarBuilder {
    readonly string _key;
    readonly DateTimeOffset _startedAt;
    (long Millis, decimal Price, decimal Size, long CumulativeVolume)? _lastRt;
    MarketTradeSource? _source;
    /// <summary>
    /// Bucket start, in Unix seconds, of the last source switch; trades and fillers at or before it
    /// are refused.
    /// </summary>
    long? _sourceBoundary;
    decimal? _lastPrice;
    DateTimeOffset? _lastPriceAt;
    /// <summary>
    /// Bars keyed by bucket start in Unix seconds; the sort order lets Trim and Apply find the
    /// oldest key.
    /// </summary>
    readonly SortedDictionary<long, RealtimeBarSnapshot> _bars = [];
    /// <summary>
    /// Running sum of price times size per bucket, used to compute the volume-weighted price.
    /// </summary>
    readonly Dictionary<long, decimal> _notional = [];
    /// <summary>
    /// Buckets changed since CloseThrough last returned them.
    /// </summary>
    readonly HashSet<long> _dirty = [];
    /// <summary>
    /// One child builder per non-default source, so each source has its own duplicate and ordering
    /// state.
    /// </summary>
    readonly Dictionary<MarketTradeSource, TransactionBarBuilder> _parsers = [];
    public TransactionBarBuilder(string key, DateTimeOffset startedAt) { _key = key; _startedAt = startedAt; }
    /// <summary>The source of the last trade applied: the source of the bars being built, and of their fillers.</summary>
    public MarketTradeSource? LastTradeSource { get; private set; }
    /// <summary>
    /// Fields are price, size, epoch milliseconds and cumulative volume, parsed with the invariant
    /// culture. Any malformed, non-positive or fractional-volume input yields null.
    /// </summary>
    public TradePrint? ParseRtVolume(string payload, DateTimeOffset receivedAt, MarketTradeSource source = MarketTradeSource.RtVolume) {
        if (source != MarketTradeSource.RtVolume) {
            if (!_parsers.TryGetValue(source, out var parser))
                _parsers[source] = parser = new TransactionBarBuilder(_key, _startedAt);
            // The child parses with the default source and the result is then relabelled with the
            // caller's source and tick type.
            return parser.ParseRtVolume(payload, receivedAt) is { } parsed ? parsed with { Source = source, BrokerTickType = IBApi.TickType.RT_TRD_VOLUME } : null;
        }
        var p = payload.Split(';');
        if (p.Length < 4 || !decimal.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var price)
            || price <= 0 || !decimal.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var size)
            || size <= 0 || size > long.MaxValue || !long.TryParse(p[2], out var millis)
            || !decimal.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var cumulative)
            || cumulative < 0 || cumulative > long.MaxValue || decimal.Truncate(cumulative) != cumulative) return null;
        var volume = (long)cumulative;
        DateTimeOffset at;
        try { at = DateTimeOffset.FromUnixTimeMilliseconds(millis); } catch (ArgumentOutOfRangeException) { return null; }
        // Drops prints older than the last one, same-millisecond prints whose cumulative volume
        // went down, and exact repeats.
        if (_lastRt is { } last && (millis < last.Millis || (volume < last.CumulativeVolume && millis == last.Millis) || (millis == last.Millis && price == last.Price && size == last.Size && volume == last.CumulativeVolume))) return null;
        // The first print, or one with unchanged cumulative volume, counts as a snapshot;
        // otherwise it is incremental.
        var observation = _lastRt is not { } priorRt || priorRt.CumulativeVolume == volume ? RtVolumeObservationKind.Snapshot : RtVolumeObservationKind.Incremental;
        var previousRt = _lastRt;
        // State advances before the time-window check, so a print outside the window still blocks
        // later duplicates of itself.
        _lastRt = (millis, price, size, volume);
        // Prints before the builder's start, or more than 5 seconds after receipt, return null.
        if (at < _startedAt || at > receivedAt.AddSeconds(5)) return null;
        // A gap is flagged when the cumulative rise differs from the print size. Example: 1000
        // then 1150 with size 100 flags a gap; the first print never does.
        return new TradePrint { SchemaVersion = 1, ReceivedAtUtc = receivedAt, RawBrokerPayload = payload, BrokerTickType = IBApi.TickType.RT_VOLUME, RtVolumeObservation = observation, InstrumentKey = _key, TimestampUtc = at, Price = price, Size = size, Source = MarketTradeSource.RtVolume, CumulativeVolume = volume, HasVolumeGap = previousRt is { } priorForGap && volume - priorForGap.CumulativeVolume != size };
    }
    /// <summary>
    /// The first call only records the source. A switch to a different source aligns the boundary
    /// down to its bucket and marks that bar partial and dirty, so it is handed out again.
    /// </summary>
    public void ChangeSource(MarketTradeSource source, DateTimeOffset boundary) {
        if (_source is { } existing && existing != source) {
            // Example: 1000003 seconds aligns to 1000000.
            _sourceBoundary = boundary.ToUnixTimeSeconds() / 5 * 5;
            if (_bars.TryGetValue(_sourceBoundary.Value, out var bar)) { _bars[_sourceBoundary.Value] = bar with { IsPartial = true }; _dirty.Add(_sourceBoundary.Value); }
        }
        _source = source;
    }
    /// <summary>
    /// Looks up start's seconds as given, so only a start on a bucket boundary can find a bar.
    /// </summary>
    public bool HasCompleteBar(DateTimeOffset start) => _bars.TryGetValue(start.ToUnixTimeSeconds(), out var bar) && MarketBarQuality.IsComplete(bar);
    public IReadOnlyList<RealtimeBarSnapshot> CloseThrough(DateTimeOffset end) {
        // Returns dirty buckets whose 5 seconds have ended by end, oldest first. Example: end
        // 1000010 takes 1000000 and 1000005 but not 1000010. A later trade into a returned bucket
        // marks it dirty again.
        var keys = _dirty.Where(k => k + 5 <= end.ToUnixTimeSeconds()).OrderBy(static k => k).ToArray();
        var bars = keys.Select(k => _bars[k]).ToArray();
        foreach (var key in keys) _dirty.Remove(key);
        return bars;
    }
    public RealtimeBarSnapshot? EmptyInterval(DateTimeOffset start, MarketTradeSource source, bool precisionConfirmed, bool nativeHadTrades) {
        var key = start.ToUnixTimeSeconds();
        // A filler needs a known last price, a free bucket, and a start after any source boundary.
        if (_lastPrice is not { } price || _bars.ContainsKey(key) || (_sourceBoundary is { } boundary && key <= boundary)) return null;
        // The filler is flat at the last price with zero notional. It is not marked dirty, so it
        // reaches callers only through this return value.
        var bar = new RealtimeBarSnapshot { InstrumentKey = _key, TimestampUtc = start, Open = price, High = price, Low = price, Close = price, Source = source, PricePolicyVersion = TradePricePolicy.Version, IsPartial = source == MarketTradeSource.RtVolume || !precisionConfirmed || nativeHadTrades, HasVolumeGap = nativeHadTrades };
        _bars[key] = bar; _notional[key] = 0; Trim();
        return bar;
    }
    void Trim() {
        // Evicts the oldest buckets beyond 256, together with their notional and dirty entries.
        while (_bars.Count > 256) { var remove = _bars.Keys.First(); _bars.Remove(remove); _notional.Remove(remove); _dirty.Remove(remove); }
    }
    public RealtimeBarSnapshot? Apply(TradePrint trade) {
        // Trades are rejected unless TradePricePolicy accepts them and price and size are
        // positive, with size within the long range.
        if (!TradePricePolicy.IsEligible(trade) || trade.Price <= 0 || trade.Size <= 0 || trade.Size > long.MaxValue) return null;
        var ts = trade.TimestampUtc; var key = ts.ToUnixTimeSeconds() / 5 * 5;
        if (_sourceBoundary is { } boundary && key <= boundary) return null;
        // Trades older than the oldest kept bucket are refused, so evicted bars are not rebuilt
        // from scratch.
        if (_bars.Count > 0 && key < _bars.Keys.First()) return null;
        _bars.TryGetValue(key, out var bar);
        // A stored bar with a zero trade count is treated as absent, so this trade sets the bar's
        // open.
        if (bar?.TradeCount == 0) bar = null;
        // Last price and LastTradeSource follow only the newest trade time, so a late print into
        // an older bucket leaves them unchanged.
        if (_lastPriceAt is null || ts >= _lastPriceAt) { _lastPrice = trade.Price; _lastPriceAt = trade.TimestampUtc; LastTradeSource = trade.Source; }
        // Size is truncated to whole units for volume, and the checked sum throws on overflow.
        var volume = checked((bar?.Volume ?? 0) + (long)trade.Size);
        var notional = (_notional.GetValueOrDefault(key)) + trade.Price * trade.Size;
        // Example: volume 100 with notional 1000, plus 50 at 10.30, gives volume 150, notional
        // 1515 and a weighted price of 10.10. A bar is partial for fractional sizes, trade-stream
        // or mixed sources, an already partial bar, or a bucket at or before the start bucket.
        var next = new RealtimeBarSnapshot { InstrumentKey = _key, TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(key), Open = bar?.Open ?? trade.Price, High = Math.Max(bar?.High ?? trade.Price, trade.Price), Low = Math.Min(bar?.Low ?? trade.Price, trade.Price), Close = trade.Price, Volume = volume, Wap = volume > 0 ? notional / volume : trade.Price, TradeCount = (bar?.TradeCount ?? 0) + 1, Source = trade.Source, PricePolicyVersion = TradePricePolicy.Version,
            IsPartial = decimal.Truncate(trade.Size) != trade.Size || trade.Source is MarketTradeSource.RtVolume or MarketTradeSource.Mixed || bar?.IsPartial == true || key <= _startedAt.ToUnixTimeSeconds() / 5 * 5,
            HasVolumeGap = trade.HasVolumeGap || bar?.HasVolumeGap == true };
        _bars[key] = next; _notional[key] = notional; _dirty.Add(key); Trim();
        return next;
    }
}
