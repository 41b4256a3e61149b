using DorneRa.Streaming;
using System.Text.Json.Serialization;

namespace DorneRa.IB.Transport.Official;

/// <summary>
/// IB string tick.
/// </summary>
public sealed record OfficialIbStringTick : OfficialIbMarketTick
{
    public int RequestId { get; init; }
    public int Field { get; init; }
    public string Value { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the record is built, not the broker's event time, unless the creator
    /// sets it.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// IB generic tick.
/// </summary>
public sealed record OfficialIbGenericTick : OfficialIbMarketTick
{
    public int RequestId { get; init; }
    public int Field { get; init; }
    public double Value { get; init; }
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// IB real-time bar update.
/// </summary>
public sealed record OfficialIbRealtimeBarTick : OfficialIbMarketTick
{
    public int RequestId { get; init; }
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public decimal Wap { get; init; }
    public long Volume { get; init; }
    public int TradeCount { get; init; }
}

/// <summary>
/// Historical data request parameters.
/// </summary>
public sealed record OfficialIbHistoricalDataRequest
{
    /// <summary>
    /// Left empty, the end time is passed as an empty string rather than a set moment.
    /// </summary>
    public string EndDateTime { get; init; } = string.Empty;
    /// <summary>
    /// Defaults ask for 60 seconds of 5-second bars, which is 12 bars per request.
    /// </summary>
    public string Duration { get; init; } = "60 S";
    public string BarSize { get; init; } = "5 secs";
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; }
    /// <summary>
    /// Defaults to 1, passed to the broker as the date format code.
    /// </summary>
    public int DateFormat { get; init; } = 1;

    /// <summary>
    /// Optional. Key of the instrument the request is for.
    /// </summary>
    public string InstrumentKey { get; init; } = string.Empty;

    /// <summary>
    /// Optional. Label for the instrument the request is for.
    /// </summary>
    public string InstrumentLabel { get; init; } = string.Empty;

    public string Operation { get; init; } = "historical-bars";

    /// <summary>
    /// Always ignored, so serializing the request never writes the callback; a copy rebuilt from
    /// JSON has no PacingChanged handler and must have one attached again.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public Action<DateTimeOffset?>? PacingChanged { get; init; }
}

/// <summary>
/// Historical bar returned by the broker.
/// </summary>
public sealed record OfficialIbHistoricalBar
{
    /// <summary>
    /// Kept as the broker's raw text, not parsed into a time value.
    /// </summary>
    public string Time { get; init; } = string.Empty;
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public decimal Wap { get; init; }
    public long Volume { get; init; }
    public int TradeCount { get; init; }
}

/// <summary>
/// Historical tick request parameters; one request asks for up to 1000 ticks ending at
/// <see cref="EndDateTime"/>.
/// </summary>
public sealed record OfficialIbHistoricalTicksRequest
{
    /// <summary>
    /// Marks a repair that the caller may skip; TWS receives the same request either way.
    /// </summary>
    public bool OpportunisticRepair { get; init; }
    public string EndDateTime { get; init; } = string.Empty;
    /// <summary>TRADES, BID_ASK or MIDPOINT, in any letter case.</summary>
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; }
    public bool IgnoreSize { get; init; }
    public string InstrumentKey { get; init; } = string.Empty;
    public string InstrumentLabel { get; init; } = string.Empty;
    public string Operation { get; init; } = "historical-ticks";
}

/// <summary>Historical ticks returned by the broker; only the list asked for is filled.</summary>
public sealed record OfficialIbHistoricalTicksResult
{
    public IReadOnlyList<OfficialIbHistoricalTradeTick> Trades { get; init; } = [];
    public IReadOnlyList<OfficialIbHistoricalBidAskTick> BidAsk { get; init; } = [];
    public IReadOnlyList<OfficialIbHistoricalMidpointTick> Midpoints { get; init; } = [];
}

public sealed record OfficialIbHistoricalTradeTick
{
    public long UnixTimeSeconds { get; init; }
    public decimal Price { get; init; }
    public decimal Size { get; init; }
    public string Exchange { get; init; } = string.Empty;
    public string SpecialConditions { get; init; } = string.Empty;
    public bool Unreported { get; init; }
}

public sealed record OfficialIbHistoricalBidAskTick
{
    public long UnixTimeSeconds { get; init; }
    public decimal BidPrice { get; init; }
    public decimal AskPrice { get; init; }
    public decimal BidSize { get; init; }
    public decimal AskSize { get; init; }
}

public sealed record OfficialIbHistoricalMidpointTick
{
    public long UnixTimeSeconds { get; init; }
    public decimal Price { get; init; }
}
