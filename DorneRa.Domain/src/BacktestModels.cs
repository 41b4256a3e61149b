/*
 * Option enums for a backtest: which strategy runs and which one has priority, how liquidity,
 * execution and currency conversion are modelled, and the unit for protection levels.
 */
namespace DorneRa.Domain;

public enum BacktestStrategy
{
    FutureTrendFollowing,
    AutoTrade,
    Combined
}

public enum BacktestStrategyPriority
{
    FutureTrendFirst,
    AutoTradeFirst
}

public enum BacktestLiquidityPolicy
{
    PerSnapshotV1,
    ObservedCapacityV1
}

public enum BacktestExecutionModel
{
    NextQuoteSizeV1,
    LimitBracketV1
}

public enum BacktestFxPolicy
{
    SameCurrencyOnly,
    RecordedRates
}

public enum BacktestProtectionUnit
{
    PricePoints,
    MoneyPerPosition
}
