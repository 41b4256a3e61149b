/*
 * Records that report the outcome of subscribing one instrument's broker feeds. Each feed result
 * carries its state, whether the feed is optional, and the request id, error code and message. The
 * per-instrument result bundles these and flags a blocking failure. A separate capability record
 * keeps the last observed feed state along with observation and data timestamps.
 */
namespace DorneRa.Domain;

public sealed record BrokerFeedSubscriptionResult
{
    public required BrokerFeedKind Feed { get; init; }
    public required BrokerFeedSubscriptionState State { get; init; }
    public bool IsOptional { get; init; }
    public bool IsBrokerCapabilitySkip { get; init; }
    public int? RequestId { get; init; }
    public int? ErrorCode { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Only Accepted and AlreadyActive count as usable; every other state, including a capability
    /// skip, is unusable.
    /// </summary>
    public bool IsUsable => State is BrokerFeedSubscriptionState.Accepted
        or BrokerFeedSubscriptionState.AlreadyActive;
}

public sealed record BrokerSubscriptionResult
{
    public string InstrumentKey { get; init; } = string.Empty;
    public IReadOnlyList<BrokerFeedSubscriptionResult> Feeds { get; init; } = Array.Empty<BrokerFeedSubscriptionResult>();
    /// <summary>
    /// Optional feeds never block, and an empty Feeds list yields false. A required feed blocks
    /// unless it is Accepted or AlreadyActive, so a required capability skip still blocks.
    /// </summary>
    public bool HasBlockingFailure => Feeds.Any(feed => !feed.IsOptional && !feed.IsUsable);
}

public sealed record BrokerFeedCapability
{
    public string InstrumentKey { get; init; } = string.Empty;
    public BrokerFeedKind Feed { get; init; }
    public InstrumentFeedStateKind State { get; init; }
    public int? RequestId { get; init; }
    public int? ErrorCode { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the record is created unless an initializer sets it.
    /// </summary>
    public DateTimeOffset LastObservedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastDataUtc { get; init; }
}
