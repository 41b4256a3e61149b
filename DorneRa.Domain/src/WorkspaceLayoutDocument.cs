using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Workspace file schema version 5 presets exchanged through import/export.
/// Panels represent shared market symbols and are not tied to one service instance.
/// </summary>
public sealed record WorkspaceLayoutDocument
{
    /// <summary>
    /// Documents written by this build carry this value in SchemaVersion; raising it is what
    /// separates a new file layout from the v4 files that still arrive with a "panels" list.
    /// </summary>
    public const int CurrentSchemaVersion = 5;
    public const int DefaultQuoteHighlightDurationMs = 1000;

    /// <summary>
    /// The initializer applies only when the JSON has no schemaVersion property, so a file that
    /// omits it is read as current rather than as v4.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string WorkspaceName { get; init; } = "TALRIVO Workspace";

    public string Theme { get; init; } = "Black";

    public bool DynamicAppearance { get; init; }

    public bool QuoteLegendVisible { get; init; } = true;

    /// <summary>
    /// Enables JSONL performance logs for slow UI callbacks and workspace load/save work.
    /// Boot, connection, and market-data traces remain always on.
    /// </summary>
    public bool PerformanceRuntimeLoggingEnabled { get; init; } = true;

    /// <summary>
    /// Desired spacing between market-data snapshot requests for the same contract.
    /// IB enforces a hard 0.2 second floor lower in the stack; zero disables idle
    /// polling without removing the panel or pausing an active observation window.
    /// </summary>
    public int MarketSyncIntervalSeconds { get; init; } = 60;

    /// <summary>
    /// Keeps the portable .indaily and .inseconds files as an optional archive after
    /// their matching SQLite books have been imported and marked complete.
    /// </summary>
    public bool KeepLocalMarketArchives { get; init; }

    /// <summary>
    /// Maximum age of a pending or permanently failed queue archive before startup imports
    /// or deletes it automatically. SQLite holds the long-term mutable market history.
    /// </summary>
    public int LocalMarketRetentionDays { get; init; } = 7;

    /// <summary>
    /// Controls whether quote values use timed color changes or keep their most recent
    /// colored value until a later price, size, or time field differs.
    /// </summary>
    public QuoteHighlightMode QuoteHighlightMode { get; init; } = QuoteHighlightMode.ValueBackground;

    /// <summary>
    /// Duration for value-background highlights. Foreground directional colors remain
    /// visible until the next accepted change even when this is short.
    /// </summary>
    public int QuoteHighlightDurationMs { get; init; } = DefaultQuoteHighlightDurationMs;

    /// <summary>
    /// Above-market and below-market Bid/Ask coloring. Bid/Ask highlight is a workspace
    /// setting rather than a per-panel column flag.
    /// </summary>
    public bool QuoteBidAskPriceHighlightEnabled { get; init; } = true;

    public bool QuoteBidAskSizeHighlightEnabled { get; init; } = true;

    /// <summary>
    /// Last Price/Size highlight remains a workspace setting rather than a per-panel
    /// column flag and applies to both bounded Last and session-total Size.
    /// </summary>
    public bool QuoteLastPriceHighlightEnabled { get; init; } = true;

    public int AutoHideMinutes { get; init; } = 20;

    public BrokerSessionOptions Connection { get; init; } = new();

    /// <summary>
    /// Each new document gets its own list from CreateDefaults(). When the JSON has a
    /// connectionProfiles array, the deserializer replaces this list, so the defaults do not appear
    /// alongside the saved profiles.
    /// </summary>
    public List<BrokerConnectionProfile> ConnectionProfiles { get; init; } =
        BrokerConnectionProfile.CreateDefaults().ToList();

    public BrokerOperationSettings Operations { get; init; } = new();

    public WorkspaceAudioSettings Audio { get; init; } = new();

    public WindowLayoutDocument Window { get; init; } = new();

    /// <summary>
    /// This starts empty rather than null so that new documents and files without "items" can be
    /// enumerated directly. A v4 file may fill this list from SchemaV4Panels during migration.
    /// </summary>
    public List<WorkspaceItemLayout> Items { get; init; } = [];

    /// <summary>
    /// Reads legacy v4 panel rows and migrates them into shared Market items.
    /// New saves do not write this property.
    /// </summary>
    [JsonPropertyName("panels")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PanelLayout>? SchemaV4Panels { get; init; }

    public List<BenchmarkRelation> Benchmarks { get; init; } = [];

    public DashboardLayoutDocument Dashboard { get; init; } = new();

    public MarketPulseLayoutDocument MarketPulse { get; init; } =
        MarketPulseLayoutDocument.CreateDefault();

    public HeaderLayoutDocument Header { get; init; } = HeaderLayoutDocument.CreateDefault();

    /// <summary>
    /// When this is null the whole object is left out of the saved file, so reading an older file
    /// leaves it unset and no settings are invented.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AutoShutdownSettings? AutoShutdown { get; init; }
}
