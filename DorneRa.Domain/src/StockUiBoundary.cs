/*
 * Immutable records carry a market-scan result and the trading desk's saved view settings. A
 * snapshot bundles the revision, connection status, opportunities, futures scan and per-instrument
 * state, while its blockers are set separately through an init accessor. The presentation and
 * pulse-item records supply defaults for any value not given.
 */
namespace DorneRa.Domain;

public sealed record MarketOpportunitySnapshot(
    long Revision,
    DateTimeOffset AsOfUtc,
    bool Connected,
    string Message,
    MarketScanSettings Settings,
    string Market,
    string Trend,
    IReadOnlyList<MarketOpportunity> Opportunities,
    FutureMarketScan Futures,
    IReadOnlyList<InstrumentRuntimeState> Instruments,
    long ReadyTransitions,
    string LastNotification)
{
    /// <summary>
    /// Defaults to an empty array, so code using only the positional constructor can still
    /// enumerate blockers without a null check.
    /// </summary>
    public IReadOnlyList<MarketScanBlocker> Blockers { get; init; } = Array.Empty<MarketScanBlocker>();
    /// <summary>
    /// Shared waiting-state value: revision zero, disconnected, em-dash market and trend, and a
    /// futures scan marked Unavailable.
    /// </summary>
    public static MarketOpportunitySnapshot Empty { get; } = new(0, default, false, "Waiting for market data",
        new(), "—", "—", Array.Empty<MarketOpportunity>(), new(null, null, 0, null,
            MarketOpportunityState.Unavailable, "Waiting for the FCE / YM pair"),
        Array.Empty<InstrumentRuntimeState>(), 0, "");
}

public sealed record MarketScanBlocker(string Code, string InstrumentKey, string Message);

public sealed record TradingDeskPresentation
{
    public int SchemaVersion { get; init; } = 1;
    public MarketScanSettings Scan { get; init; } = new();
    public string SortColumn { get; init; } = "State";
    public bool Descending { get; init; }
    public string Filter { get; init; } = "All stocks";
    public string MarketFilter { get; init; } = "Active market";
    public string SelectedView { get; init; } = "Opportunities";
    /// <summary>
    /// Twenty column names are hidden by default.
    /// </summary>
    public string[] HiddenColumns { get; init; } = ["Side", "Trigger", "Feed", "High", "Low", "Minute",
        "MeanVolume", "Interval", "BidSize", "Bid", "Ask", "AskSize", "Short",
        "Open", "Close", "FromOpen", "PriceHigh", "PriceLow", "Currency", "Account"];
    public double WindowWidth { get; init; } = 1440;
    public double WindowHeight { get; init; } = 860;
    public string[] ColumnOrder { get; init; } = [];
    public Dictionary<string, double> ColumnWidths { get; init; } = [];
}

public sealed record MarketPulseItemDefinition
{
    public MarketPulseRole Role { get; init; }
    /// <summary>
    /// Items start enabled, and each DisplayOrder starts at zero, so items left unset share the
    /// same order.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public int DisplayOrder { get; init; }
    public string ResolvedInstrumentKey { get; init; } = string.Empty;
    public string DisplayLabel { get; init; } = string.Empty;
}
