/*
 * Declares immutable positional records for trade accounting: an open lot, an aggregate over
 * matched lots, a currency-tagged point in time with optional cumulative net and drawdown, and an
 * issue tied to an instrument key and execution id.
 */
using System;

namespace DorneRa.Domain;

public sealed record AccountedOpenLot(
    string InstrumentKey,
    string Symbol,
    string Currency,
    string ExecutionId,
    DateTimeOffset OpenedAtUtc,
    decimal SignedQuantity,
    decimal Price,
    decimal? RemainingFees,
    string Strategy);

/// <summary>
/// Day and Strategy are nullable, so an aggregate need not carry either key.
/// </summary>
public sealed record TradeAccountingAggregate(
    string Currency,
    DateOnly? Day,
    string? Strategy,
    int MatchedLots,
    decimal MatchedQuantity,
    decimal GrossProfit,
    decimal? Fees,
    decimal? NetProfit,
    int WinningLots,
    int LosingLots,
    int BreakEvenLots,
    int UnknownNetLots,
    decimal? WinningLotPercent,
    double? QuantityWeightedHoldingSeconds);

public sealed record RealizedTradePoint(
    string Currency,
    DateTimeOffset TimeUtc,
    decimal? CumulativeNet,
    decimal? Drawdown);

public sealed record TradeAccountingIssue(
    string InstrumentKey,
    string ExecutionId,
    string Message);
