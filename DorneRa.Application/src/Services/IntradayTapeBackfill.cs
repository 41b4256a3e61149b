using System.Collections.Concurrent;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public enum IntradayTapeBackfillSource
{
    HistoricalRetained,
}

/// <summary>One bar handed to the tape; Wap and TradeCount are null when the source has none.</summary>
public sealed record IntradayTapeBackfillBar(
    DateTimeOffset TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume,
    decimal? Wap,
    int? TradeCount,
    IntradayTapeBackfillSource Source);

/// <summary>Bars are ordered oldest first.</summary>
public sealed record IntradayTapeBackfillResult(
    IReadOnlyList<IntradayTapeBackfillBar> Bars,
    HistoricalDataRequestStatus Status,
    string Description);

/// <summary>
/// The latest retained backfill of each instrument's tape. A newer result replaces the older one;
/// its last bar is the boundary after which live bars must be repaired.
/// </summary>
public sealed class IntradayTapeBackfillLog
{
    private readonly ConcurrentDictionary<string, IntradayTapeBackfillResult> _results = new(StringComparer.OrdinalIgnoreCase);

    public void BackfillResult(string instrumentKey, IntradayTapeBackfillResult result) => _results[instrumentKey] = result;

    public IntradayTapeBackfillResult? Latest(string instrumentKey) => _results.GetValueOrDefault(instrumentKey);
}
