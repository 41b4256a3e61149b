/*
 * Immutable records for market analysis events, each optionally carrying a session marker price
 * compared with the previous close.
 */
namespace DorneRa.Domain;

public sealed record MarketSessionMarkerObservation(
    decimal Price,
    decimal? PreviousClose)
{
    /// <summary>
    /// Percent change from the previous close, e.g. Price 105 against 100 gives (1.05 - 1) * 100 =
    /// 5; null when PreviousClose is missing, zero or negative, avoiding division by zero.
    /// </summary>
    public decimal? VariationPercent => PreviousClose is > 0 ? (Price / PreviousClose.Value - 1m) * 100m : null;
}

public sealed record MarketAnalysisEvent
{
    public DateTimeOffset TimestampUtc { get; init; }
    public DateTimeOffset ObservedUtc { get; init; }
    public string InstrumentKey { get; init; } = "";
    public string DisplaySymbol { get; init; } = "";
    public MarketAnalysisKind Kind { get; init; }
    public string Message { get; init; } = "";
    public string Evidence { get; init; } = "";
    public MarketAnalysisDirection Direction { get; init; }
    public MarketSessionMarkerObservation? SessionMarker { get; init; }
    public bool IsAlert => Kind is MarketAnalysisKind.BookAlert or MarketAnalysisKind.SpreadAlert or MarketAnalysisKind.TapeAlert;
}
