/*
 * Defines init-only records for historical market data: a request describing a tick backfill, a
 * batch of trade and quote ticks, a single trade print with broker and qualification details, and
 * the origin of a depth entry. The constructors fill in defaults so that unset strings, timestamps
 * and lists are never null, and object initializers then override them.
 */
namespace DorneRa.Domain;

public sealed record HistoricalTicksBackfillRequest
{
    /// <summary>
    /// Defaults apply before any object initializer runs, so a request built with an empty
    /// initializer ends at the current UTC time, asks for "Trades" data and uses the workspace
    /// default time zone.
    /// </summary>
    public HistoricalTicksBackfillRequest()
    {
        InstrumentKey = string.Empty;
        EndTimestampUtc = DateTimeOffset.UtcNow;
        WhatToShow = "Trades";
        TimeZoneId = WorkspaceTimeZone.DefaultId;
        Reason = "replay-recovery";
    }

    public bool OpportunisticRepair { get; init; }

    public string InstrumentKey { get; init; }

    public DateTimeOffset EndTimestampUtc { get; init; }

    public string WhatToShow { get; init; }

    public bool UseRegularTradingHours { get; init; }

    public bool IgnoreSize { get; init; }

    public string TimeZoneId { get; init; }

    public string Reason { get; init; }
}

public sealed record HistoricalMarketDataBatch
{
    public HistoricalMarketDataBatch()
    {
        // Empty arrays keep both lists non-null for callers that iterate without checking. Because
        // these are records, two batches compare equal only when they hold the same list
        // references.
        Trades = Array.Empty<TradePrint>();
        Quotes = Array.Empty<QuoteTick>();
    }

    public IReadOnlyList<TradePrint> Trades { get; init; }

    public IReadOnlyList<QuoteTick> Quotes { get; init; }
}

public sealed record TradePrint
{
    /// <summary>
    /// Computed on every read from the record's current values and never stored, so it takes no
    /// part in record equality, and a `with` copy recomputes it.
    /// </summary>
    public TradePriceEligibility PriceEligibility => TradePricePolicy.Eligibility(this);

    /// <summary>
    /// Fixed at 3 for every print; it has no setter, so an initializer cannot change it.
    /// </summary>
    public int QualificationPolicyVersion => 3;

    public TradePrint()
    {
        InstrumentKey = string.Empty;
        // A print created without an explicit timestamp carries the time it was constructed, not
        // the time of the trade.
        TimestampUtc = DateTimeOffset.UtcNow;
        Exchange = string.Empty;
        SpecialConditions = string.Empty;
    }

    public bool IsSupplementalObservation { get; init; }

    public RtVolumeObservationKind RtVolumeObservation { get; init; }

    public int SchemaVersion { get; init; }

    public DateTimeOffset? ReceivedAtUtc { get; init; }

    public string? RawBrokerPayload { get; init; }

    public int? BrokerTickType { get; init; }

    public bool? PastLimit { get; init; }

    public string? RequestedExchange { get; init; }

    public string? PrimaryExchange { get; init; }

    public TradeQualificationEvidence? QualificationEvidence { get; init; }

    public string? QualifiedObservationId { get; init; }

    public string? ObservationId { get; init; }

    public MarketTradeSource Source { get; init; }

    public bool? Unreported { get; init; }

    public long? CumulativeVolume { get; init; }

    public bool HasVolumeGap { get; init; }

    public string InstrumentKey { get; init; }

    public DateTimeOffset TimestampUtc { get; init; }

    public decimal Price { get; init; }

    public decimal Size { get; init; }

    public string Exchange { get; init; }

    public string SpecialConditions { get; init; }
}

public sealed record MarketDepthEntryOrigin(
    string MarketMaker,
    bool IsSmartDepth,
    DateTimeOffset ReceivedAtUtc);
