namespace DorneRa.Domain;

/// <summary>
/// The recorded quote that converted an amount from one currency to another, and the rate taken
/// from it (inverted when the pair is quoted the other way round).
/// </summary>
public sealed record FxConversionEvidence(
    string From,
    string To,
    string QuoteKey,
    long Sequence,
    DateTimeOffset QuoteTimestampUtc,
    DateTimeOffset AvailableAtUtc,
    decimal Bid,
    decimal Ask,
    bool Inverse,
    bool IsContext,
    decimal Rate)
{
    public QuoteComponentTimestamps? QuoteComponents { get; init; }
}

/// <summary>How displayed liquidity constrained simulated fills over a run.</summary>
public sealed record SimulatedLiquidityStatistics(
    BacktestLiquidityPolicy Policy,
    long Observations,
    long Unchanged,
    long Stale,
    long Constrained,
    int Levels);

/// <summary>
/// Displayed size taken by one simulated fill at the exact best quote of one recorded event: the
/// level it came from, what was displayed and still available, the quantity and what remains.
/// </summary>
public sealed record SimulatedLiquidityConsumption(
    BacktestLiquidityPolicy Policy,
    string BookIdentity,
    string Side,
    decimal Price,
    long Sequence,
    string? SourceRecordingId,
    DateTimeOffset QuoteTimestampUtc,
    decimal Displayed,
    decimal AvailableBefore,
    decimal Quantity,
    decimal AvailableAfter)
{
    public QuoteComponentTimestamps? QuoteComponents { get; init; }
}

// The backtest engine that fills these is not part of the program; the result keeps their lists.
public sealed record SimulatedFill;
public sealed record SimulatedClosedTrade;
public sealed record BacktestEquityPoint;
public sealed record BacktestStrategyDispatch;
public sealed record BacktestStudyProgress
{
    public BacktestStudyPhase Phase { get; init; }
}
public sealed record SimulatedOrderEvent;
public sealed record SimulatedWorkingOrder;
public sealed record SimulatedPortfolioRisk;
