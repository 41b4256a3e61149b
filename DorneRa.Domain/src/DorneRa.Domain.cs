/*
 * Defines immutable records for Level II market depth (a decoded per-message update, a two-sided
 * quote level, and an ordered snapshot that can carry the update it came from), plus a fixed
 * catalogue of strategy view definitions. Every type uses init-only properties or positional
 * parameters, so instances are built once and changed only by copying with with-expressions. A
 * snapshot embeds its list of levels and, optionally, its source update, and its JSON attributes
 * keep unset reset and source fields out of the serialized output. The catalogue is a static
 * read-only list built when the type initializes and shared by every caller.
 */
using System;
using System.Collections.Generic;

namespace DorneRa.Domain;

/// <summary>
/// Price-only event decoded from the market-depth boundary. The request discriminates the
/// geographical / protocol view; the instrument key remains the market identity.
/// </summary>
public sealed record MarketDepthSourceUpdate
{
    public int RequestId { get; init; }
    public bool IsReset { get; init; }
    /// <summary>
    /// Nullable, so an event that reports no error leaves this unset instead of carrying a zero
    /// code.
    /// </summary>
    public int? ErrorCode { get; init; }

    /// <summary>
    /// Position through IsSmartDepth are all nullable, so a reset or error event can carry no level
    /// data while a quote event fills only the fields that were decoded.
    /// </summary>
    public int? Position { get; init; }
    public int? Operation { get; init; }
    public int? Side { get; init; }
    public decimal? Price { get; init; }
    public decimal? Size { get; init; }
    public string? MarketMaker { get; init; }
    /// <summary>
    /// Null means the flag was not reported, which is kept distinct from an explicit false.
    /// </summary>
    public bool? IsSmartDepth { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public MarketIngressStamp? Ingress { get; init; }
}

/// <summary>
/// A market-maker / ECN quote level with the origin of each side.
/// </summary>
public sealed record MarketDepthLevel
{
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public MarketDepthEntryOrigin BidOrigin { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public MarketDepthEntryOrigin AskOrigin { get; init; }

    /// <summary>
    /// One level holds both sides at a single Position, so any side's price or size that is never
    /// set stays at the decimal default of 0.
    /// </summary>
    public int Position { get; init; }
    public decimal BidPrice { get; init; }
    public decimal BidSize { get; init; }
    public decimal AskPrice { get; init; }
    public decimal AskSize { get; init; }
}

/// <summary>Ordered Level II state. Only quotes are represented; no trading or order object exists.</summary>
public sealed record MarketDepthSnapshot
{
    /// <summary>
    /// Single shared instance with empty InstrumentKey and RequestedExchange and an empty Levels
    /// array; callers derive changed snapshots from it with with-expressions because nothing can be
    /// assigned after construction.
    /// </summary>
    public static MarketDepthSnapshot Empty { get; } = new();

    /// <summary>
    /// The empty-string default is not null, so WhenWritingNull still writes "" unless the value is
    /// explicitly set to null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string RequestedExchange { get; init; } = string.Empty;

    // Preserve explicit SMART levels (including blank MPIDs) while keeping this display state
    // out of historical JSON snapshot identity/schema; reconciled live recovery rebuilds it.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public MarketDepthSourceUpdate? SourceUpdate { get; init; }

    /// <summary>
    /// WhenWritingDefault drops false, so only snapshots that are resets add this field to the
    /// JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsReset { get; init; }

    /// <summary>
    /// Omitted from JSON whenever it is null, which includes every snapshot that never sets a
    /// reason.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ResetReason { get; init; }

    public string InstrumentKey { get; init; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two snapshots holding equal levels in
    /// different list instances are not Equal.
    /// </summary>
    public IReadOnlyList<MarketDepthLevel> Levels { get; init; } = Array.Empty<MarketDepthLevel>();
}

/// <summary>Immutable catalogue entry describing one desktop strategy view.</summary>
public sealed record TradingStrategyDefinition(
    string Id,
    string Name,
    string RulesVersion,
    StrategyReconstructionState State,
    string Source,
    string Description);

/// <summary>Strategy pages recoverable from the legacy WinForms desktop.</summary>
public static class TradingStrategyCatalog
{
    /// <summary>
    /// Array.AsReadOnly wraps the array so callers cannot cast it back and replace entries. Each of
    /// the ten Ids is distinct, but RulesVersion is shared: "manual-review" appears twice and
    /// "unreconstructed" five times, so only Id identifies an entry.
    /// </summary>
    public static IReadOnlyList<TradingStrategyDefinition> All { get; } =
        Array.AsReadOnly<TradingStrategyDefinition>(
        [
            new(
                "ftf",
                "Future Trend Following",
                "desk-13-bar-alignment-v1",
                StrategyReconstructionState.ImplementedVariant,
                "WinForms TWS.cs · 13 positive-volume FCE bars",
                "Desk variant: up to five seconds for exact YM endpoints. Historical backtests retain their recorded rules. Market observation only."),

            new(
                "autotrade",
                "AutoTrade · FR / US",
                "autotrade-selection-v1",
                StrategyReconstructionState.ImplementedVariant,
                "WinForms Trading.cs · DataSet_Query_AutoTrade",
                "Legacy filters; numeric ranking is a v4 variant. Waiting stocks remain visible. No account admission inferred."),

            new(
                "manual-fr",
                "Manual · FR",
                "manual-review",
                StrategyReconstructionState.Manual,
                "WinForms TWSTrade.cs",
                "BUY / SELL ticket with explicit review; no automatic entry."),

            new(
                "manual-us",
                "Manual · US",
                "manual-review",
                StrategyReconstructionState.Manual,
                "WinForms TWSTrade.cs",
                "BUY / SELL ticket with explicit review; no automatic entry."),

            new(
                "discretionary",
                "Discretionnary · historical",
                "legacy-40952ba4",
                StrategyReconstructionState.HistoricalSource,
                "Git 40952ba4 · Strategy.Discretionnary",
                "Historical BUY threshold and fixed exits found; reconstruction not qualified for execution."),

            new(
                "altt-fr",
                "Always The Trend · FR",
                "unreconstructed",
                StrategyReconstructionState.MissingRules,
                "WinForms Trading.cs · settings",
                "Settings found; complete executable rules not recovered."),

            new(
                "altt-us",
                "Always The Trend · US",
                "unreconstructed",
                StrategyReconstructionState.MissingRules,
                "WinForms Trading.cs · settings",
                "Settings found; complete executable rules not recovered."),

            new(
                "gap-fr",
                "Gap Filler · FR",
                "unreconstructed",
                StrategyReconstructionState.MissingRules,
                "WinForms Trading.Designer.cs",
                "Form and activation found; no complete executable strategy recovered."),

            new(
                "gap-us",
                "Gap Filler · US",
                "unreconstructed",
                StrategyReconstructionState.MissingRules,
                "WinForms Trading.Designer.cs",
                "Form and activation found; no complete executable strategy recovered."),

            new(
                "smartstop",
                "Smartstop",
                "unreconstructed",
                StrategyReconstructionState.MissingRules,
                "WinForms Smartstop.cs",
                "Timed-stop / pullback controls found; execution and saving rules not recovered.")
        ]);

}
