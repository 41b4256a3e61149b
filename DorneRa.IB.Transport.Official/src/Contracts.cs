/*
 * Holds immutable trade and depth tick records, each of which must be given a request id, and an
 * exception that carries a request id and error code and can flag an empty historical result.
 */
using System;

namespace DorneRa.IB.Transport.Official;

public sealed record OfficialIbTradeTick : OfficialIbMarketTick
{
    public int TickType { get; init; } = 1;
    public bool PastLimit { get; init; }
    public bool Unreported { get; init; }
    public required int RequestId { get; init; }
    /// <summary>
    /// Unless set in an initializer, the timestamp is the clock reading at creation.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public decimal Price { get; init; }
    public decimal Size { get; init; }
    public string Exchange { get; init; } = string.Empty;
    public string SpecialConditions { get; init; } = string.Empty;
}

public sealed record OfficialIbDepthTick : OfficialIbMarketTick
{
    public required int RequestId { get; init; }
    public int Position { get; init; }
    public int Operation { get; init; }
    public int Side { get; init; }
    public decimal Price { get; init; }
    public decimal Size { get; init; }
    public string MarketMaker { get; init; } = string.Empty;
    public bool IsSmartDepth { get; init; }
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class OfficialIbRequestException(
    string message,
    int requestId,
    int errorCode) : InvalidOperationException(message)
{
    public int RequestId { get; } = requestId;
    public int ErrorCode { get; } = errorCode;

    /// <summary>
    /// True only for code 162 or 165 whose message contains the no-data phrase and neither
    /// "permission" nor "pacing", all matched case-insensitively; for example, 162 with "HMDS query
    /// returned no data, pacing" gives false.
    /// </summary>
    public bool IsHistoricalNoData =>
        ErrorCode is 162 or 165 &&
        Message.Contains("HMDS query returned no data", StringComparison.OrdinalIgnoreCase) &&
        !Message.Contains("permission", StringComparison.OrdinalIgnoreCase) &&
        !Message.Contains("pacing", StringComparison.OrdinalIgnoreCase);
}
