using System;
using System.Threading.Tasks;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

/// <summary>Official market tick.</summary>
public abstract record OfficialIbMarketTick;

/// <summary>A queued capture/mapper pause that has reached the market tick stream.</summary>
public sealed record OfficialIbCapturePauseTick(CapturePauseInfo Pause) : OfficialIbMarketTick;

/// <summary>Marks a Level II restart boundary before replacement rows are replayed.</summary>
public sealed record OfficialIbDepthResetTick(int RequestId, DateTimeOffset TimestampUtc) : OfficialIbMarketTick;

/// <summary>One-second clock tick queued behind the callbacks received before it.</summary>
public sealed record OfficialIbCadenceTick(DateTimeOffset TimestampUtc) : OfficialIbMarketTick;

/// <summary>Marks a market-data cancellation fence after rows queued before it.</summary>
public sealed record OfficialIbMarketBarrier(
    TaskCompletionSource Completion,
    bool InvalidateMarketFeeds = false) : OfficialIbMarketTick;

/// <summary>Market event with monotonic ingress stamp.</summary>
public sealed record OfficialIbMarketEvent(MarketIngressStamp Ingress, OfficialIbMarketTick Tick);

/// <summary>Official price tick.</summary>
public sealed record OfficialIbPriceTick : OfficialIbMarketTick
{
    /// <summary>
    /// Price and size ticks carry no symbol, so this id is the only link back to the subscription
    /// that produced them.
    /// </summary>
    public int RequestId { get; init; }
    /// <summary>
    /// Kept as the raw integer tick type; no mapping to bid, ask or last happens in this record.
    /// </summary>
    public int Field { get; init; }
    public decimal Price { get; init; }
    /// <summary>
    /// Captured at construction when not supplied, so a tick built later than it arrived carries
    /// the later time.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Official size tick.</summary>
public sealed record OfficialIbSizeTick : OfficialIbMarketTick
{
    public int RequestId { get; init; }
    public int Field { get; init; }
    /// <summary>
    /// Held as decimal like price, so fractional sizes pass through without rounding.
    /// </summary>
    public decimal Size { get; init; }
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}
