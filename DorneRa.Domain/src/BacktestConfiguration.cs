/*
 * Holds the settings for one backtest run as an immutable record. Its init-only properties carry
 * defaults, so an object initializer or JSON deserializer only has to supply values that differ.
 * Two optional enum settings are left out of JSON output while they are null. LastTradeAge
 * resolves the last-trade age limit by falling back to the quote age limit.
 */
namespace DorneRa.Domain;

public sealed record BacktestConfiguration
{
    public DateTimeOffset? StudyStartUtc { get; init; }

    public DateTimeOffset? StudyEndUtc { get; init; }

    /// <summary>
    /// Has no initializer, so it holds the enum's default value unless set.
    /// </summary>
    public BacktestStrategy Strategy { get; init; }

    /// <summary>
    /// Left out of serialized JSON when null, and stays null when missing from input JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BacktestStrategyPriority? StrategyPriority { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public AutoTradeAdmissionMode? AutoTradeAdmission { get; init; }

    public AutoTradeConfiguration AutoTrade { get; init; } = new();

    public FutureTrendRuleSet RuleSet { get; init; } = FutureTrendRuleSet.Legacy13BarBlocksV1;

    public BacktestExecutionModel ExecutionModel { get; init; } =
        BacktestExecutionModel.LimitBracketV1;

    public BacktestProtectionUnit ProtectionUnit { get; init; } =
        BacktestProtectionUnit.MoneyPerPosition;

    public BacktestFxPolicy FxPolicy { get; init; } = BacktestFxPolicy.RecordedRates;

    /// <summary>
    /// Nullable with no initializer, so it stays null unless set.
    /// </summary>
    public BacktestLiquidityPolicy? LiquidityPolicy { get; init; }

    public TimeSpan MaxFxQuoteAge { get; init; } = TimeSpan.FromMinutes(1);

    public int MaximumConcurrentPositions { get; init; } = 1;

    public decimal? MaximumPortfolioStopRisk { get; init; }

    public decimal? MaximumGrossExposure { get; init; }

    public decimal StopAmount { get; init; } = 100m;

    public decimal TargetAmount { get; init; } = 200m;

    public bool TrailingStop { get; init; }

    public bool LiquidateAtSessionEnd { get; init; } = true;

    /// <summary>
    /// The default 21:50 matches the TradingEnd default, and LiquidateAtSessionEnd defaults to
    /// true.
    /// </summary>
    public TimeOnly LiquidationTime { get; init; } = new(21, 50);

    public TimeSpan ExecutionLatency { get; init; } = TimeSpan.FromMilliseconds(250);

    public string SourceKey { get; init; } = string.Empty;

    public string BenchmarkKey { get; init; } = string.Empty;

    public string AccountCurrency { get; init; } = "USD";

    public decimal InitialCash { get; init; } = 100_000m;

    public decimal Quantity { get; init; } = 1m;

    public decimal StopPoints { get; init; } = 10m;

    public decimal TargetPoints { get; init; } = 20m;

    public decimal FeePerUnit { get; init; } = 1m;

    public int SlippageTicks { get; init; } = 1;

    public int WindowBars { get; init; } = 13;

    public string TradingTimeZoneId { get; init; } = "Europe/Paris";

    public TimeOnly TradingStart { get; init; } = new(08, 00);

    public TimeOnly TradingEnd { get; init; } = new(21, 50);

    public decimal MaximumDailyLoss { get; init; } = 500m;

    public TimeSpan MaxQuoteAge { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Null means LastTradeAge uses MaxQuoteAge instead.
    /// </summary>
    public TimeSpan? MaxLastTradeAge { get; init; }

    /// <summary>
    /// Has no initializer, so it takes the enum's default value unless set.
    /// </summary>
    public QuoteFreshnessRule QuoteFreshness { get; init; }

    public TimeSpan? StockBarWait { get; init; }

    public TimeSpan EntryTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// For example, with MaxLastTradeAge left null and MaxQuoteAge at its 10-second default, this
    /// returns 10 seconds. Setting MaxLastTradeAge to 30 seconds returns 30 seconds whatever
    /// MaxQuoteAge is.
    /// </summary>
    public TimeSpan LastTradeAge()
    {
        return MaxLastTradeAge ?? MaxQuoteAge;
    }
}
