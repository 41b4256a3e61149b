using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The retained intraday history of one contract: one page per timeframe, never retried.
/// Success means at least one timeframe was answered, with or without bars.
/// </summary>
public sealed record InstrumentHistoricalBarResult
{
    public string InstrumentKey { get; init; } = string.Empty;
    public bool Success { get; init; }
    public IReadOnlyList<HistoricalTimeframeResult> Timeframes { get; init; } = [];
    public IReadOnlyList<HistoricalBarSnapshot> Bars { get; init; } = [];
    public string Message { get; init; } = string.Empty;
}

public sealed record HistoricalTimeframeResult(
    string BarSize,
    bool Success,
    HistoricalDataRequestStatus RequestStatus,
    int BarCount,
    string Message);

/// <summary>
/// The retained page behind the intraday backfill: one day of one-minute bars per contract, the
/// bar size the startup archive replay reads back.
/// </summary>
public static class IntradayBackfillBackstop
{
    public static TimeSpan RangeSize { get; } = TimeSpan.FromDays(1);
    public static IReadOnlyList<string> Timeframes { get; } = ["1 min"];
}
