/*
 * Immutable record carrying one backtest run's configuration, headline figures and event
 * histories. Optional details are init-only properties, so callers fill them with object
 * initializers or with-expressions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Record equality compares the list members by reference, so two results with equal fills in
/// different list instances are not equal.
/// </summary>
public sealed record BacktestResult(
    BacktestConfiguration Configuration,
    decimal? Equity,
    decimal? RealizedNet,
    decimal? Unrealized,
    decimal? MaximumDrawdown,
    decimal? OpenQuantity,
    string Status,
    IReadOnlyList<SimulatedFill> Fills,
    IReadOnlyList<SimulatedClosedTrade> ClosedTrades,
    IReadOnlyList<BacktestEquityPoint> EquityCurve)
{
    /// <summary>
    /// When this is null, System.Text.Json leaves the property out of the written JSON instead of
    /// writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BacktestStrategyDispatch>? StrategyDispatches { get; init; }

    public BacktestStudyProgress Study { get; init; } = new();
    public IReadOnlyList<BacktestCoverageRow> Coverage { get; init; } = [];
    /// <summary>
    /// Both version labels default to fixed strings, so a result that never sets them still reports
    /// these values.
    /// </summary>
    public string SignalRuleVersion { get; init; } = "rolling-study-v1";
    public string ExecutionModelVersion { get; init; } = "next-quote-size-v1";
    public int PendingSignalBars { get; init; }
    public IReadOnlyList<AutoTradeDecision> AutoTradeDecisions { get; init; } = [];
    public IReadOnlyList<FutureTrendDecision> Decisions { get; init; } = [];
    public IReadOnlyList<SimulatedBracketPlan> Brackets { get; init; } = [];
    public IReadOnlyList<SimulatedOrderEvent> OrderEvents { get; init; } = [];
    public IReadOnlyList<SimulatedWorkingOrder> WorkingOrders { get; init; } = [];
    public DateTimeOffset? LastPositionMarkUtc { get; init; }
    public bool? PositionMarkFresh { get; init; }
    public SimulatedAccountValuation? Account { get; init; }
    /// <summary>
    /// Unlike the nullable MaximumDrawdown, this defaults to zero when not set.
    /// </summary>
    public decimal ObservedMaximumDrawdown { get; init; }
    public IReadOnlyList<SimulatedPositionSnapshot> Positions { get; init; } = [];
    public SimulatedPortfolioRisk? PortfolioRisk { get; init; }
    public SimulatedLiquidityStatistics? LiquidityStatistics { get; init; }
}
