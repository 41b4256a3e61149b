/*
 * Immutable records for scanning a market: settings that limit how old quotes and trades may be, a
 * per-instrument opportunity carrying its signal timing, strength and captured and current inputs,
 * and a scan summary pairing a source instrument with a benchmark.
 */
namespace DorneRa.Domain;

public sealed record MarketScanSettings
{
    public string SourceKey { get; init; } = "";
    public string BenchmarkKey { get; init; } = "";
    public decimal LiquidityNotional { get; init; } = 1000m;
    public int MaximumQuoteAgeSeconds { get; init; } = 10;
    public int? MaximumLastTradeAgeSeconds { get; init; }
    public QuoteFreshnessRule QuoteFreshness { get; init; }
    public int? StockBarWaitSeconds { get; init; }
    public string TradingTimeZoneId { get; init; } = "Europe/Paris";

    /// <summary>
    /// Falls back to the quote age limit when no last-trade limit is set, so
    /// MaximumLastTradeAgeSeconds null with the default MaximumQuoteAgeSeconds 10 yields ten
    /// seconds.
    /// </summary>
    public TimeSpan LastTradeAge() => TimeSpan.FromSeconds(MaximumLastTradeAgeSeconds ?? MaximumQuoteAgeSeconds);
}

public sealed record MarketOpportunity(
    string InstrumentKey,
    string Symbol,
    string Currency,
    int Direction,
    MarketOpportunityState State,
    bool Preselected,
    string SignalId,
    DateTimeOffset? TriggerUtc,
    DateTimeOffset? ValidUntilUtc,
    decimal? Strength,
    AutoTradeCandidateInput? CapturedInput,
    IReadOnlyList<string> Reasons)
{
    public MarketSessionState SessionState { get; init; }
    public AutoTradeCandidateInput? CurrentInput { get; init; }
    public string TrendEvidence { get; init; }
    public DateTimeOffset? NewHighUntilUtc { get; init; }
    public DateTimeOffset? NewLowUntilUtc { get; init; }
}

public sealed record FutureMarketScan(
    ResolvedInstrument Source,
    ResolvedInstrument Benchmark,
    int PendingBars,
    FutureTrendDecision? LastDecision,
    MarketOpportunityState State,
    string Message)
{
    /// <summary>
    /// Defaults to an empty array so readers get no reasons rather than null when none are
    /// initialized.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Keeps this fixed label unless an initializer supplies another.
    /// </summary>
    public string RulesVersion { get; init; } = "desk-13-bar-alignment-v1";
}
