namespace DorneRa.Domain;

/// <summary>
/// The pre-trade risk mandate. The defaults are conservative limits for a small account; a
/// profile or the operator replaces them.
/// </summary>
public sealed record TradingRiskPolicy
{
    public string Currency { get; init; } = "EUR";
    public decimal EstimatedFeePerUnitPerSide { get; init; } = 0.01m;
    public decimal MaxStopRisk { get; init; } = 250m;
    /// <summary>Null turns the account stop-risk budget off.</summary>
    public decimal? MaxAccountStopRisk { get; init; }
    public TimeSpan MaxAccountAge { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan MaxQuoteAge { get; init; } = TimeSpan.FromSeconds(15);
    public int MaxPositionSlots { get; init; } = 4;
    public decimal MaxAccountGrossNotional { get; init; } = 100_000m;
    public decimal MinimumAvailableFunds { get; init; } = 1_000m;
    public decimal MaxOrderNotional { get; init; } = 25_000m;
    public decimal MaxEntryDistancePercent { get; init; } = 2m;
    public decimal MaxDailyLoss { get; init; } = 500m;
}

/// <summary>
/// Everything a risk check reads, captured at one instant: the broker session, the account, the
/// trading ledger and the market states of the instruments involved.
/// </summary>
public sealed record OrderRiskContext(
    BrokerSessionSnapshot Session,
    PortfolioSnapshot Portfolio,
    TradingLedgerSnapshot Ledger,
    IReadOnlyList<InstrumentRuntimeState> Market,
    DateTimeOffset NowUtc);

/// <summary>
/// The pre-trade verdict: the reasons that refuse the order (none means allowed) and the figures
/// they were computed from.
/// </summary>
public sealed record OrderRiskReport(
    IReadOnlyList<string> Reasons,
    decimal? OrderNotional,
    decimal? StopRisk,
    decimal? GrossNotionalAfter)
{
    public AccountStopRiskEvidence? AccountStopRisk { get; init; }
    public bool Allowed => Reasons.Count == 0;
}

/// <summary>
/// The account's nominal stop risk: existing protected exposure, reservations of earlier
/// proposals and the proposed order, against the budget. Complete only when every figure is known.
/// </summary>
public sealed record AccountStopRiskEvidence(
    string Currency,
    decimal Limit,
    decimal FeePerUnitPerSide,
    decimal? ExistingRisk,
    decimal? ReservedRisk,
    decimal? ProposedRisk,
    decimal? TotalRisk,
    IReadOnlyList<AccountStopRiskComponent> Components,
    IReadOnlyList<BracketDraft> Reservations,
    IReadOnlyList<string> Reasons)
{
    public bool Complete => ExistingRisk is not null && ReservedRisk is not null && ProposedRisk is not null &&
        TotalRisk is not null && Reasons.Count == 0;
}

/// <summary>The stop risk of one working or open bracket.</summary>
public sealed record AccountStopRiskComponent(
    string IntentId,
    int ConId,
    string InstrumentKey,
    OrderDirection Direction,
    decimal OpenQuantity,
    decimal PendingQuantity,
    decimal EntryPriceBasis,
    decimal StopPrice,
    decimal Multiplier,
    decimal FeePerUnitPerSide,
    decimal Risk);
