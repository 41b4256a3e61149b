/*
 * Defines the messages on the broker market channel: a capture pause, a barrier holding a
 * TaskCompletionSource with an optional flag to invalidate market feeds, and a market event
 * stamped with its ingress stream, sequence and receive time.
 */
using System.Threading.Tasks;

namespace DorneRa.Domain;

public sealed record MarketIngressStamp(string StreamId, long Sequence, DateTimeOffset ReceivedAtUtc);

public abstract record BrokerMarketMessage;

public sealed record BrokerCapturePause(CapturePauseInfo Pause) : BrokerMarketMessage;

public sealed record BrokerMarketBarrier(
    TaskCompletionSource Completion,
    bool InvalidateMarketFeeds = false) : BrokerMarketMessage;

public sealed record BrokerMarketEvent(MarketIngressStamp Ingress) : BrokerMarketMessage
{
    public QuoteTick? Quote { get; init; }
    public RealtimeBarSnapshot? Bar { get; init; }
    public TradePrint? Trade { get; init; }
    public MarketDepthSnapshot? Depth { get; init; }

    /// <summary>
    /// Rejects a missing stream id, a sequence below 1, a default receive time, any count of
    /// payloads other than one, and a depth reset that still has levels.
    /// </summary>
    public void Validate()
    {
        if (Ingress is null || string.IsNullOrWhiteSpace(Ingress.StreamId) || Ingress.Sequence <= 0
            || Ingress.ReceivedAtUtc == default)
            throw new ArgumentException("Market ingress identity is invalid.");
        if ((Quote is null ? 0 : 1) + (Bar is null ? 0 : 1) + (Trade is null ? 0 : 1) + (Depth is null ? 0 : 1) != 1)
            throw new ArgumentException("A market event must contain exactly one payload.");
        if (Depth is { IsReset: true, Levels.Count: > 0 })
            throw new ArgumentException("A market depth reset cannot contain book levels.");
    }
}
