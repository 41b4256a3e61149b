/*
 * Holds one instrument's full runtime picture as an immutable record: quote, depth, tape, bars,
 * indicators, feed health and broker messages. Every property is init-only and has a default, so a
 * parameterless instance is already usable and changes mean building a new instance. Three
 * bookkeeping collections carry JsonIgnore, so System.Text.Json output leaves them out while the
 * remaining properties serialize.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Canonical runtime snapshot consumed by every presentation surface.
/// </summary>
public sealed record InstrumentRuntimeState
{
    /// <summary>
    /// Retrieval activity, verified-empty intervals and observed daily dates are left out of JSON,
    /// and each defaults to an empty collection rather than null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, HistoryRetrievalActivity> HistoryRetrieval { get; init; } =
        new Dictionary<string, HistoryRetrievalActivity>();

    [JsonIgnore]
    public IReadOnlyList<VerifiedEmptyMarketInterval> VerifiedEmptyIntervals { get; init; } =
        Array.Empty<VerifiedEmptyMarketInterval>();

    [JsonIgnore]
    public IReadOnlySet<DateOnly> ObservedDailyDates { get; init; } =
        new HashSet<DateOnly>();

    public ResolvedInstrument Instrument { get; init; } = new();
    public QuotePreferences Preferences { get; init; } = QuotePreferences.CreateDefault(string.Empty);
    public QuoteTick Quote { get; init; } = new();
    public MarketDepthSnapshot MarketDepth { get; init; } = MarketDepthSnapshot.Empty;
    /// <summary>
    /// Sequence defaults are shared empty arrays, so a fresh snapshot has no trades or bars.
    /// </summary>
    public IReadOnlyList<TradePrint> Tape { get; init; } = Array.Empty<TradePrint>();
    public IReadOnlyList<TradePrint> OtherOperations { get; init; } = Array.Empty<TradePrint>();
    public IReadOnlyList<RealtimeBarSnapshot> Bars { get; init; } = Array.Empty<RealtimeBarSnapshot>();
    public IReadOnlyList<HistoricalBarSnapshot> HistoricalBars { get; init; } = Array.Empty<HistoricalBarSnapshot>();
    public IReadOnlyList<DailyBarSnapshot> DailyBars { get; init; } = Array.Empty<DailyBarSnapshot>();
    /// <summary>
    /// Retained intraday history load: running, and the outcome of the last load (null before any).
    /// </summary>
    public bool HistoricalBarLoadInProgress { get; init; }
    public HistoricalDataRequestStatus? HistoricalBarLoadState { get; init; }
    public InstrumentRuntimeIndicators Indicators { get; init; } = new();

    public InstrumentFeedStatus QuoteStatus { get; init; } = InstrumentFeedStatus.Create(false);
    public InstrumentFeedStatus BarsStatus { get; init; } = InstrumentFeedStatus.Create(true);
    public InstrumentFeedStatus TapeStatus { get; init; } = InstrumentFeedStatus.Create(true);
    public InstrumentFeedStatus DepthStatus { get; init; } = InstrumentFeedStatus.Create(true);
    /// <summary>
    /// A fresh snapshot starts in a closed session, unsubscribed and not stale.
    /// </summary>
    public MarketSessionState SessionState { get; init; } = MarketSessionState.Closed;
    public bool IsSubscribed { get; init; }
    public bool IsStale { get; init; }
    public bool IsSystemInstrument { get; init; }
    public string LastBrokerMessage { get; init; } = string.Empty;
    public int? LastBrokerErrorCode { get; init; }
    /// <summary>
    /// The initializer runs for each constructed instance, so a new snapshot is stamped with its
    /// creation time. A copy made with a with expression keeps the source's timestamp unless this
    /// property is set again.
    /// </summary>
    public DateTimeOffset LastUpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
}
