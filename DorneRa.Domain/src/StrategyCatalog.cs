using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>Storage envelope used instead of a bare, separately numbered profile object.</summary>
public sealed record StrategyProfileDocument(
    [property: JsonRequired] int Schema,
    [property: JsonRequired] StrategyProfile Profile);

/// <summary>
/// Persisted opening exposure that should be part of FIFO accounting.
/// </summary>
public sealed record TradeOpeningLot(
    string Id,
    ResolvedInstrument Instrument,
    decimal SignedQuantity,
    decimal Price,
    DateTimeOffset OpenedAtUtc,
    decimal? NativeFees,
    string Strategy = "Opening inventory");

/// <summary>Explicit accounting boundary for broker history and unzoned timestamps.</summary>
public sealed record TradeAccountingConfiguration
{
    /// <summary>
    /// Trust the first execution in each instrument stream as the flat opening
    /// boundary when no AccountPositions snapshot was consumed.
    /// </summary>
    public bool AssumeFlatBeforeFirstExecution { get; init; }

    /// <summary>
    /// IANA/Windows zone ID for execution and position timestamps without an
    /// authoritative offset. Broker API text is not assumed to be UTC.
    /// </summary>
    public string? UnzonedBrokerTimeZoneId { get; init; }

    /// <summary>Zone used only to present opening timestamps to people.</summary>
    public string ReportingTimeZoneId { get; init; } = "UTC";

    /// <summary>
    /// Interactively supplied opening inventory observed before executions.
    /// </summary>
    public IReadOnlyList<TradeOpeningLot> OpeningLots { get; init; }
        = Array.Empty<TradeOpeningLot>();
}

/// <summary>
/// One FIFO open/close interval. Entry and exit are stored by side so a
/// short position with a rising close price shows the correct loss.
/// </summary>
public sealed record AccountedTradeLot(
    string InstrumentKey,
    string Symbol,
    string Currency,
    decimal Multiplier,
    string OpeningExecutionId,
    string ClosingExecutionId,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset ClosedAtUtc,
    decimal SignedQuantity,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal GrossProfit,
    decimal? EntryFees,
    decimal? ExitFees,
    decimal? NetProfit,
    string OpeningStrategy,
    string ClosingStrategy)
{
    /// <summary>
    /// DateTimeOffset subtraction compares absolute instants, so differing offsets on the two
    /// stamps do not skew the result. For example, opened at 09:30 +00:00 and closed at 11:00
    /// +01:00 gives 30 minutes, not 90. Nothing here checks the order of the two stamps, so a close
    /// stamped before its open yields a negative span. The value is computed on each read and is
    /// never stored, so it always agrees with the two timestamps.
    /// </summary>
    public TimeSpan HoldingTime => ClosedAtUtc - OpenedAtUtc;
}
