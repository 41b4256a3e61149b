using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Durable union of the market data payloads kept in the archive. The kind
/// tells which of the payload members is set.
/// </summary>
public sealed record MarketDataArchiveRecord
{
    /// <summary>
    /// Use the From* factories or a record-with expression on an existing value;
    /// callers must not assemble an arbitrary multi-member union record.
    /// </summary>
    MarketDataArchiveRecord(MarketDataArchiveRecordKind kind)
    {
        // Kind is fixed at construction, and record-with expressions keep it, so a copied record
        // never changes which payload member is meaningful.
        Kind = kind;
    }

    public MarketDataArchiveRecordKind Kind { get; }

    /// <summary>
    /// The default is taken when the record is created. Records read back from storage or replayed
    /// later must set it explicitly, or they will report the rebuild time instead.
    /// </summary>
    public DateTimeOffset ReceivedAtUtc { get; init; } =
        DateTimeOffset.UtcNow;

    /// <summary>
    /// This is set only by FromRuntimeContext in the code shown. It marks records that rebuild
    /// current state rather than live arrivals.
    /// </summary>
    public bool IsContext { get; init; }

    public MarketIngressStamp? Ingress { get; init; }

    /// <summary>
    /// The typed public definition used by live and replay readers.
    /// </summary>
    public ReplayInstrument? Definition
    {
        get;
        private init;
    }

    public QuoteTick? Quote { get; private init; }

    public RealtimeBarSnapshot? RealtimeBar { get; private init; }

    public HistoricalBarSnapshot? HistoricalBar { get; private init; }

    public DailyBarSnapshot? DailyBar { get; private init; }

    public TradePrint? TradePrint { get; private init; }

    public MarketDepthSnapshot? MarketDepth { get; private init; }

    /// <summary>
    /// The time when the producer generated the item. Broker timestamps remain
    /// preserved in the snapshots instead of being redefined as receive time.
    /// </summary>
    public DateTimeOffset TimestampUtc => Kind switch
    {
        MarketDataArchiveRecordKind.Quote => Quote!.TimestampUtc,
        MarketDataArchiveRecordKind.RealtimeBar =>
            RealtimeBar!.TimestampUtc,
        MarketDataArchiveRecordKind.HistoricalBar =>
            HistoricalBar!.TimestampUtc,
        MarketDataArchiveRecordKind.DailyBar =>
            DailyBar!.TimestampUtc,
        MarketDataArchiveRecordKind.TradePrint =>
            TradePrint!.TimestampUtc,
        MarketDataArchiveRecordKind.MarketDepth =>
            MarketDepth!.TimestampUtc,
        // The definition has no producer-created snapshot clock.
        MarketDataArchiveRecordKind.Instrument => ReceivedAtUtc,
        MarketDataArchiveRecordKind.HistoricalRealtimeBar =>
            RealtimeBar!.TimestampUtc,
        _ => throw new ArgumentOutOfRangeException(
            nameof(Kind),
            Kind,
            "Unsupported archive record kind.")
    };

    /// <summary>
    /// Keeps the runtime union and its required Ingress stamp together when a
    /// raw event crosses the durable archive/replay translation boundary.
    /// </summary>
    public static MarketDataArchiveRecord FromMarketEvent(
        BrokerMarketEvent item)
    {
        item.Validate();
        // The payload is chosen in the order quote, bar, trade, then depth. The depth member is
        // read with a null-forgiving operator, so if no other member is set, Depth is expected to
        // be non-null once Validate has passed.
        var record = item.Quote is not null
            ? FromQuote(item.Quote)
            : item.Bar is not null
                ? FromRealtimeBar(item.Bar)
                : item.Trade is not null
                    ? FromTradePrint(item.Trade)
                    : FromMarketDepth(item.Depth!);
        // The factories never set Ingress, so the stamp is copied in here. Without it the raw
        // event's ingress information would be lost across the archive boundary.
        return record with { Ingress = item.Ingress };
    }

    public static MarketDataArchiveRecord FromQuote(
        QuoteTick quote) => new(MarketDataArchiveRecordKind.Quote)
    {
        Quote = quote
    };

    /// <summary>
    /// The instrument definition is built here, so Definition stays null for every other kind.
    /// </summary>
    public static MarketDataArchiveRecord FromInstrument(
        ResolvedInstrument instrument,
        QuotePreferences preferences,
        IReadOnlyList<BenchmarkRelation>? benchmarks = null,
        bool isSystemInstrument = false,
        ReplayRuntimeStatus? runtimeStatus = null) =>
        new(MarketDataArchiveRecordKind.Instrument)
        {
            Definition = new(
                instrument,
                preferences,
                benchmarks,
                isSystemInstrument,
                runtimeStatus)
        };

    /// <summary>
    /// Historical Realtime Bars remain separate from live Realtime Bars through
    /// the whole round trip while sharing the same snapshot payload.
    /// </summary>
    public static MarketDataArchiveRecord FromHistoricalRealtimeBar(
        RealtimeBarSnapshot bar) =>
        new(MarketDataArchiveRecordKind.HistoricalRealtimeBar)
        {
            RealtimeBar = bar
        };

    /// <summary>
    /// Converts the persisted union into the chronological replay stream.
    /// </summary>
    public ReplayEvent ToReplayEvent() => new()
    {
        AvailableAtUtc = ReceivedAtUtc,
        Ingress = Ingress,
        IsContext = IsContext,
        Kind = Enum.Parse<ReplayEventKind>(Kind.ToString()),
        InstrumentKey = Definition?.Instrument.StableKey ??
            Quote?.InstrumentKey ??
            RealtimeBar?.InstrumentKey ??
            HistoricalBar?.InstrumentKey ??
            DailyBar?.InstrumentKey ??
            TradePrint?.InstrumentKey ??
            MarketDepth!.InstrumentKey,
        Definition = Definition,
        Quote = Quote,
        Bar = RealtimeBar,
        HistoricalBar = HistoricalBar,
        DailyBar = DailyBar,
        Trade = TradePrint,
        Depth = MarketDepth
    };

    /// <summary>
    /// Converts the current runtime state of an instrument into replay
    /// context records.
    /// </summary>
    public static IEnumerable<MarketDataArchiveRecord> FromRuntimeContext(
        InstrumentRuntimeState state)
    {
        // Each collection is ordered by its own timestamp before it is emitted, but the output is
        // grouped by kind rather than merged across kinds. Consumers that need one global time
        // order must sort the result themselves.
        foreach (var bar in state.Bars.OrderBy(bar => bar.TimestampUtc))
            yield return FromHistoricalRealtimeBar(bar) with { IsContext = true };
        foreach (var bar in state.DailyBars.OrderBy(bar => bar.Date))
            yield return FromDailyBar(bar) with { IsContext = true };
        foreach (var bar in state.HistoricalBars.OrderBy(bar => bar.TimestampUtc))
            yield return FromHistoricalBar(bar) with { IsContext = true };
        foreach (var operation in state.Tape
                     .Concat(state.OtherOperations)
                     .OrderBy(operation => operation.TimestampUtc))
            yield return FromTradePrint(operation) with { IsContext = true };
        // The quote is copied with the current feed state from QuoteStatus, so a replayed context
        // quote carries the status that was live when the context was captured.
        if (state.Quote is not null)
            yield return FromQuote(state.Quote with
            {
                FeedState = state.QuoteStatus.State
            }) with
            {
                IsContext = true
            };
        if (state.MarketDepth is not null)
            yield return FromMarketDepth(state.MarketDepth) with
            {
                IsContext = true
            };
    }

    /// <summary>
    /// Live realtime bars share the RealtimeBar member with the historical realtime kind; only Kind
    /// tells them apart.
    /// </summary>
    public static MarketDataArchiveRecord FromRealtimeBar(
        RealtimeBarSnapshot bar) =>
        new(MarketDataArchiveRecordKind.RealtimeBar)
        {
            RealtimeBar = bar
        };

    public static MarketDataArchiveRecord FromHistoricalBar(
        HistoricalBarSnapshot bar) =>
        new(MarketDataArchiveRecordKind.HistoricalBar)
        {
            HistoricalBar = bar
        };

    public static MarketDataArchiveRecord FromDailyBar(
        DailyBarSnapshot bar) =>
        new(MarketDataArchiveRecordKind.DailyBar)
        {
            DailyBar = bar
        };

    public static MarketDataArchiveRecord FromTradePrint(
        TradePrint trade) => new(MarketDataArchiveRecordKind.TradePrint)
    {
        TradePrint = trade
    };

    public static MarketDataArchiveRecord FromMarketDepth(
        MarketDepthSnapshot depth) =>
        new(MarketDataArchiveRecordKind.MarketDepth)
        {
            MarketDepth = depth
        };
}
