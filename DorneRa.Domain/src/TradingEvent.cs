namespace DorneRa.Domain;

/// <summary>
/// One journaled trading event: a broker observation (order, status, execution, commission,
/// snapshot markers) or a local decision (intent, cancellation, amendment, liquidation,
/// protection, risk rejection or check, strategy paper run, scheduled close, capture). The kind
/// tells which payload is set.
/// </summary>
public sealed record TradingEvent
{
    public string Id { get; init; } = "";
    public TradingEventKind Kind { get; init; }
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Generation { get; init; } = "";
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public string Message { get; init; } = "";
    public BrokerOrder? Order { get; init; }
    public BrokerOrderStatus? OrderStatus { get; init; }
    public BrokerExecution? Execution { get; init; }
    public BrokerCommission? Commission { get; init; }
    public OrderIntent? Intent { get; init; }
    public OrderCancellationIntent? Cancellation { get; init; }
    public OrderAmendmentIntent? Amendment { get; init; }
    public OrderLiquidationIntent? Liquidation { get; init; }
    public OrderProtectionIntent? Protection { get; init; }
    public OrderRiskRejection? RiskRejection { get; init; }
    public OrderAmendmentRiskCheck? AmendmentRiskCheck { get; init; }
    public StrategyPaperProgress? StrategyPaper { get; init; }
    public ScheduledCloseProgress? ScheduledClose { get; init; }
    public RecordingCaptureEvent? Capture { get; init; }
}

/// <summary>A trading event with the journal sequence it was stored under.</summary>
public sealed record TradingJournalEntry(long Sequence, TradingEvent Event);

/// <summary>An entry refused by the pre-trade risk check before anything was sent.</summary>
public sealed record OrderRiskRejection
{
    public BracketDraft Draft { get; init; } = new();
    public OrderRiskReport Report { get; init; } = null!;
}

/// <summary>
/// The risk review of a proposed amendment, journaled with the inputs it was evaluated on before
/// any transport call.
/// </summary>
public sealed record OrderAmendmentRiskCheck
{
    public string Id { get; init; } = "";
    public string AmendmentId { get; init; } = "";
    public OrderAmendmentRiskStage Stage { get; init; }
    public string ProductVersion { get; init; } = "";
    public OrderIntent Parent { get; init; } = new();
    public OrderProtectionIntent? ReplacementStop { get; init; }
    public int LegOffset { get; init; }
    public OrderAmendmentChange Change { get; init; } = null!;
    public bool LinkedRiskAcknowledged { get; init; }
    public OrderRiskContext Context { get; init; } = null!;
    public OrderAmendmentPlan? ExpectedReview { get; init; }
    public OrderAmendmentRiskReport? Report { get; init; }
}

/// <summary>The outcome of an amendment risk check.</summary>
public sealed record OrderAmendmentRiskReport
{
    public bool Allowed { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = [];
    /// <summary>The account stop-risk budget review, when the parent's policy sets a budget.</summary>
    public AccountStopRiskAmendmentAssessment? StopRiskBudget { get; init; }
}

/// <summary>
/// The ledger's view of one account on one connection: orders, executions and local intents, and
/// whether the broker's snapshot end markers have arrived.
/// </summary>
public sealed record TradingLedgerSnapshot
{
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Generation { get; init; } = "";
    public TradingLedgerState State { get; init; }
    public string Message { get; init; } = "";
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? LastReceivedAtUtc { get; init; }
    public bool OpenOrdersComplete { get; init; }
    public bool CompletedOrdersComplete { get; init; }
    public bool ExecutionsComplete { get; init; }
    public IReadOnlyList<ObservedOrder> Orders { get; init; } = [];
    public IReadOnlyList<ObservedExecution> Executions { get; init; } = [];
    public IReadOnlyList<OrderIntent> Intents { get; init; } = [];
    public IReadOnlyList<OrderCancellationIntent> Cancellations { get; init; } = [];
    public IReadOnlyList<OrderAmendmentIntent> Amendments { get; init; } = [];
    public IReadOnlyList<OrderLiquidationIntent> Liquidations { get; init; } = [];
    public IReadOnlyList<OrderProtectionIntent> Protections { get; init; } = [];
    public IReadOnlyList<OrderRiskRejection> RiskRejections { get; init; } = [];
    public IReadOnlyList<ScheduledCloseProgress> ScheduledCloses { get; init; } = [];
    public IReadOnlyList<OrderAmendmentRiskCheck>? AmendmentRiskChecks { get; init; }
    public IReadOnlyList<StrategyPaperProgress>? StrategyPaperRuns { get; init; }
    public IReadOnlyList<TradingJournalEntry> Journal { get; init; } = [];
}
