namespace DorneRa.Domain;

/// <summary>
/// Complete durable per-instrument projection policy. Values represent user
/// choices only; application defaults create the first record explicitly.
/// </summary>
public sealed record QuotePreferences
{
    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>
    /// Classification is a record, left out of the JSON while it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public MarketClassification Classification { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyBenchmarkInstrumentKey { get; init; }

    /// <summary>
    /// Each section starts from its own defaults, so a record built in code or missing a section
    /// still has a complete policy.
    /// </summary>
    public QuoteDisplayPreferences Display { get; init; } = new();
    public QuoteTapePreferences Tape { get; init; } = new();
    public QuoteTrendPreferences Trend { get; init; } = new();
    public QuoteChartPreferences Chart { get; init; } = new();
    public QuoteTriggerPreferences Triggers { get; init; } = new();
    public QuoteFeedPreferences Feeds { get; init; } = new();
    public QuoteAudioPreferences Audio { get; init; } = new();

    /// <summary>
    /// Only the key is set; every other value comes from the section defaults.
    /// </summary>
    public static QuotePreferences CreateDefault(string instrumentKey)
        => new() { InstrumentKey = instrumentKey };
}
