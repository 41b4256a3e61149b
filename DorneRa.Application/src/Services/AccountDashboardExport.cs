namespace DorneRa.Application.Services;

using DorneRa.Domain;

/// <summary>Where the account snapshots of a dashboard came from.</summary>
public enum AccountDashboardInputSource
{
    AccountUpdateFeed,
    Recording,
}

/// <summary>
/// The dashboard's settings: the risk currency, the position/order slot limit, the maximum age of
/// account evidence and signals, and the nominal stop-risk budget the observed risk is read against.
/// </summary>
public sealed record AccountDashboardConfiguration
{
    public string Currency { get; init; } = "EUR";
    public int MaximumSlots { get; init; } = 4;
    public int MaximumAgeSeconds { get; init; } = 300;
    public decimal StopRiskBudget { get; init; } = 250m;
}

/// <summary>The snapshots one dashboard was built from.</summary>
public sealed record AccountDashboardInput(
    AccountDashboardInputSource Source,
    BrokerSessionSnapshot? Session,
    PortfolioSnapshot Portfolio,
    TradingLedgerSnapshot Ledger);

/// <summary>One account value in the dashboard currency.</summary>
public sealed record AccountDashboardValue(string Key, decimal? Amount);

/// <summary>
/// The identified brackets of one strategy label: open, awaiting entry, closed and unverified
/// counts, and their nominal stop risk when every outstanding bracket has a proven component.
/// </summary>
public sealed record AccountDashboardStrategy(
    string Strategy,
    int Open,
    int AwaitingEntry,
    int Closed,
    int Unverified,
    decimal? NominalStopRisk,
    IReadOnlyList<string> IntentIds);

/// <summary>
/// What the snapshots establish at PositionUtc. Values, slots and strategy figures are only
/// filled when the account and order snapshots are complete and match.
/// </summary>
public sealed record AccountDashboardResult(
    string Account,
    string Connection,
    DateTimeOffset PositionUtc,
    bool CompleteSnapshots,
    int? OccupiedSlots,
    AccountStopRiskEvidence StopRisk,
    IReadOnlyList<AccountDashboardValue> Values,
    IReadOnlyList<AccountDashboardStrategy> Strategies,
    IReadOnlyList<BracketProtectionAssessment> Brackets);

/// <summary>One dashboard: its settings, its inputs and what they establish.</summary>
public sealed record AccountDashboardExport(
    AccountDashboardConfiguration Configuration,
    AccountDashboardInput Input,
    AccountDashboardResult Result);

/// <summary>One label/value cell of a dashboard section, with its explanation and tone.</summary>
public sealed record AccountDashboardSummaryMetric(
    string Label,
    string Value,
    string Detail,
    AccountDashboardSummaryTone Tone);
