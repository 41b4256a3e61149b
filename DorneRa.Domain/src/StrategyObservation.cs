namespace DorneRa.Domain;

/// <summary>The labels a combined profile gives its two member strategies.</summary>
public sealed record CombinedObservationLabels
{
    public string FutureTrend { get; init; } = "";
    public string AutoTrade { get; init; } = "";
}

/// <summary>A strategy profile bound to one account and broker connection for observation.</summary>
public sealed record StrategyObservationConfiguration
{
    public string Account { get; init; } = "";
    public BrokerConnectionIdentity? Connection { get; init; }
    public string StrategyLabel { get; init; } = "";
    public BacktestConfiguration Signals { get; init; } = new();
    public TradingRiskPolicy Risk { get; init; } = new();
    public CombinedObservationLabels? CombinedLabels { get; init; }
}

/// <summary>The identity of one observation session: its method, schema, configuration and history.</summary>
public sealed record StrategyObservationHeader
{
    public string SessionId { get; init; } = "";
    public string Method { get; init; } = "";
    public int Schema { get; init; }
    public StrategyObservationConfiguration Configuration { get; init; } = new();
    public CommittedMarketHistoryBoundary? History { get; init; }
}

/// <summary>
/// One processed market event. Frames without a strategy decision carry no risk context.
/// </summary>
public sealed record StrategyObservationFrame(
    long Index,
    string RecordingPath,
    ReplayEvent MarketEvent,
    bool ProposalsEnabled,
    OrderRiskContext? Context,
    StrategyObservationDecision? Decision);

/// <summary>
/// What the strategies decided on one event, the bracket that would have been sent, its risk
/// verdict and the disposition with its reasons. Nothing is ever sent from an observation.
/// </summary>
public sealed record StrategyObservationDecision(
    FutureTrendDecision? FutureTrend,
    AutoTradeDecision? AutoTrade,
    BracketDraft? Draft,
    OrderRiskReport? Risk,
    StrategyObservationDisposition Disposition,
    IReadOnlyList<string> Reasons)
{
    public AutoTradeAccountSelection? AccountSelection { get; init; }
    public CombinedObservationDecision? Combined { get; init; }
}

/// <summary>The AutoTrade candidates checked against the captured account, and the one selected.</summary>
public sealed record AutoTradeAccountSelection(
    IReadOnlyList<AutoTradeAccountCandidate> EvaluatedCandidates,
    string? SelectedCandidateKey);

public sealed record AutoTradeAccountCandidate(
    string InstrumentKey,
    BracketDraft? Draft,
    OrderRiskReport? Risk,
    IReadOnlyList<string> Reasons);

/// <summary>The member decisions of a combined profile in priority order.</summary>
public sealed record CombinedObservationDecision(
    BacktestStrategyPriority Priority,
    IReadOnlyList<CombinedObservationDispatch> Dispatches);

public sealed record CombinedObservationDispatch(
    BacktestStrategy Strategy,
    string StrategyLabel,
    StrategyObservationDecision Decision,
    IReadOnlyList<BracketDraft> ReservationsBefore);

/// <summary>A paper-trading mandate activated from an observation session after a given frame.</summary>
public sealed record StrategyPaperMandate
{
    public string Id { get; init; } = "";
    public StrategyObservationHeader Observation { get; init; } = new();
    public StrategyPaperRefreshMode? RefreshMode { get; init; }
    public long AfterFrameIndex { get; init; }
    public DateTimeOffset ActivatedAtUtc { get; init; }
}

public sealed record StrategyPaperRefreshEvidence
{
    public DateTimeOffset RequestedAtUtc { get; init; }
}

public sealed record StrategyPaperIdleRefreshEvidence
{
    public DateTimeOffset RequestedAtUtc { get; init; }
}
