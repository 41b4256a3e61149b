namespace DorneRa.Domain;

/// <summary>
/// Recorded 5-second bar activity of one instrument: the count of bars with volume, their mean
/// volume and spacing (with more than two fresh bars), and the volume of the last completed minute.
/// </summary>
public sealed record AutoTradeLiquidity(
    long PositiveBarCount,
    decimal? MeanPositiveBarVolume,
    decimal? MeanPositiveBarIntervalSeconds,
    decimal? LastCompletedMinuteVolume,
    DateTimeOffset? LastBarUtc,
    DateTimeOffset? CompletedMinuteUtc);

/// <summary>Everything the AutoTrade selection reads about one stock at one instant.</summary>
public sealed record AutoTradeCandidateInput(
    ResolvedInstrument Instrument,
    bool Enabled,
    bool Fresh,
    bool NotHalted,
    bool Occupied,
    decimal LastPrice,
    decimal Bid,
    decimal Ask,
    decimal? RelativeStrength,
    bool RecentHigh,
    bool RecentLow,
    decimal? Shortable,
    long? ShortableShares,
    AutoTradeLiquidity Liquidity,
    AutoTradeGroupDirection IndustryDirection,
    AutoTradeGroupDirection ActivityDirection);

/// <summary>One candidate of a selection with the rules that exclude it (none means admissible).</summary>
public sealed record AutoTradeCandidate(AutoTradeCandidateInput Input, IReadOnlyList<AutoTradeExclusion> Exclusions);

/// <summary>The direction of an industry (Activity empty) or of one activity within it.</summary>
public sealed record AutoTradeGroup(string Currency, string Industry, string Activity, AutoTradeGroupDirection Direction);

/// <summary>The account-level switches a selection must respect.</summary>
public sealed record AutoTradeGate
{
    public bool TradingEnabled { get; init; } = true;
    public bool StrategyEnabled { get; init; } = true;
    public bool RiskValuationAvailable { get; init; } = true;
    public bool DailyLossHit { get; init; }
}

/// <summary>
/// The outcome of one AutoTrade evaluation: the reason, the chosen candidate with its direction
/// (+1 long, -1 short) and quantity, and the candidates and groups it was chosen from.
/// </summary>
public sealed record AutoTradeDecision
{
    public long Sequence { get; init; }
    public DateTimeOffset AvailableAtUtc { get; init; }
    public AutoTradeDecisionReason Reason { get; init; }
    public string CandidateKey { get; init; } = "";
    public int Direction { get; init; }
    public decimal Quantity { get; init; }
    /// <summary>The currency market the decision chose, and the market reference it read.</summary>
    public string Currency { get; init; } = "";
    public decimal? MarketRelativeStrength { get; init; }
    public decimal? MarketLast { get; init; }
    public decimal? MarketOpen { get; init; }
    public IReadOnlyList<AutoTradeCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<AutoTradeGroup> Groups { get; init; } = [];
}

/// <summary>
/// The switches and slot states a FutureTrend entry must respect. The defaults let a signal
/// through, as an observation with no account does.
/// </summary>
public sealed record FutureTrendEntryGate
{
    public bool FeedAlive { get; init; } = true;
    public bool TradingEnabled { get; init; } = true;
    public bool StrategyEnabled { get; init; } = true;
    public bool RiskValuationAvailable { get; init; } = true;
    public bool DailyLossHit { get; init; }
    public bool SourceSlotOccupied { get; init; }
    public bool BenchmarkSlotOccupied { get; init; }
}
