/*
 * Defines immutable data records for daily price bars with optional close evidence, plus a request
 * and result pair for backfilling historical realtime bars. All properties are init-only, and the
 * defaults let a bare request ask for two hours of "5 secs" TRADES bars ending at its creation
 * time.
 */
namespace DorneRa.Domain;

public sealed record DailyBarSnapshot
{
    /// <summary>
    /// Null evidence is left out of the JSON entirely, so snapshots without it serialize without
    /// the property.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DailyCloseEvidence? CloseEvidence { get; init; }
    public string InstrumentKey { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    /// <summary>
    /// Defaults to the moment the record is created, not to Date, so rebuilt historical bars should
    /// set it explicitly.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public long Volume { get; init; }
}

public sealed record DailyCloseEvidence
{
    public string Source { get; init; } = string.Empty;
    public string Exchange { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public DateTimeOffset TradeTimestampUtc { get; init; }
    public DateTimeOffset ConfirmedAtUtc { get; init; }
    public int TradeCount { get; init; }
}

public sealed record HistoricalRealtimeBarBackfillRequest
{
    public string InstrumentKey { get; init; } = string.Empty;
    /// <summary>
    /// Evaluated separately for each new instance at construction time.
    /// </summary>
    public DateTimeOffset EndTimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public TimeSpan Duration { get; init; } = TimeSpan.FromHours(2);
    public string BarSize { get; init; } = "5 secs";
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; }
    public int DateFormat { get; init; } = 1;
    public string TimeZoneId { get; init; } = WorkspaceTimeZone.DefaultId;
    public string Reason { get; init; } = "chart-backfill";

    /// <summary>
    /// Kept out of JSON, so the callback exists only on the in-memory request.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Action<DateTimeOffset?>? PacingChanged { get; init; }
}

public sealed record HistoricalRealtimeBarBackfillResult
{
    public string InstrumentKey { get; init; } = string.Empty;
    /// <summary>
    /// Stored independently of Bars and not computed from it.
    /// </summary>
    public int BarCount { get; init; }
    public DateTimeOffset? FirstTimestampUtc { get; init; }
    public DateTimeOffset? LastTimestampUtc { get; init; }
    /// <summary>
    /// Starts as an empty array so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<RealtimeBarSnapshot> Bars { get; init; } = Array.Empty<RealtimeBarSnapshot>();
    public string Message { get; init; } = string.Empty;
}
