/*
 * Records describing a broker connection: a subscription request saying which data feeds are on,
 * and an immutable session snapshot holding connection, subscription-capacity and account details.
 * The snapshot derives the account kind and whether API write requests may be sent from its own
 * fields.
 */
namespace DorneRa.Domain;

public sealed record BrokerSubscriptionRequest
{
    public bool ReconstructTransactions { get; init; }
    public IReadOnlyList<BrokerFeedKind> DisabledOptionalFeeds { get; init; } = [];
    public IReadOnlyList<BrokerFeedKind> BrokerCapabilityDisabledOptionalFeeds { get; init; } = [];
    public bool TemporaryDepthRequested { get; init; }

    /// <summary>
    /// The Quote feed is always enabled, even if it appears in DisabledOptionalFeeds; any other
    /// feed is enabled unless listed there.
    /// </summary>
    public bool IsFeedEnabled(BrokerFeedKind feed) =>
        feed == BrokerFeedKind.Quote || !DisabledOptionalFeeds.Contains(feed);

    /// <summary>
    /// The Quote feed is never reported as disabled by broker capability, even if it is listed.
    /// </summary>
    public bool IsFeedDisabledByBrokerCapability(BrokerFeedKind feed) =>
        feed != BrokerFeedKind.Quote && BrokerCapabilityDisabledOptionalFeeds.Contains(feed);
}

public sealed record BrokerSessionSnapshot
{
    public int MarketDataCapacityEstimate { get; init; } = 100;
    public int PrecisionCapacityEstimate { get; init; } = 5;
    public int DepthCapacityEstimate { get; init; } = 3;
    public int DepthSubscriptions { get; init; }
    public IReadOnlyList<string> RejectedDepthQuotaInstruments { get; init; } = [];
    public int MarketDataSubscriptions { get; init; }
    public int PrecisionSubscriptions { get; init; }
    public int PrecisionPendingSubscriptions { get; init; }
    public IReadOnlyList<PrecisionSubscriptionSnapshot> PrecisionSubscriptionDetails { get; init; } = [];
    public IReadOnlyList<string> RejectedPrecisionInstruments { get; init; } = [];
    public string AdapterName { get; init; } = "DorneRa.IB.Official";
    public BrokerConnectionState State { get; init; } = BrokerConnectionState.Disconnected;
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 7496;
    public int ClientId { get; init; } = 1;
    public int? ServerVersion { get; init; }
    public string ServerTime { get; init; } = string.Empty;
    public DateTimeOffset? ServerTimeReceivedAtUtc { get; init; }
    public string ManagedAccounts { get; init; } = string.Empty;
    public bool RealAccountApiWritesEnabled { get; init; }
    public bool DemoAccountApiWritesDisabled { get; init; }
    public ApiWriteAccessCheck ApiWriteAccessCheck { get; init; }
    public string ApiWriteAccessMessage { get; init; } = string.Empty;
    /// <summary>
    /// The account kind is classified only while connected; in any other state it is Unknown.
    /// </summary>
    public BrokerAccountKind AccountKind => State == BrokerConnectionState.Connected
        ? BrokerAccountAccess.Classify(ManagedAccounts)
        : BrokerAccountKind.Unknown;
    /// <summary>
    /// Every condition must hold. For example, a connected real account with a Confirmed check is
    /// still refused while CapturePause is set. A Checking, ReadOnly or ReconnectRequired check
    /// always blocks writes. Demo accounts are blocked when DemoAccountApiWritesDisabled is set,
    /// and BrokerAccountAccess.AllowsWriteRequests must also agree.
    /// </summary>
    public bool ApiWriteRequestsAllowed => State == BrokerConnectionState.Connected
        && CapturePause is null
        && (AccountKind != BrokerAccountKind.Real || ApiWriteAccessCheck == ApiWriteAccessCheck.Confirmed)
        && ApiWriteAccessCheck is not (ApiWriteAccessCheck.Checking or ApiWriteAccessCheck.ReadOnly or ApiWriteAccessCheck.ReconnectRequired)
        && (AccountKind != BrokerAccountKind.Demo || !DemoAccountApiWritesDisabled)
        && BrokerAccountAccess.AllowsWriteRequests(ManagedAccounts, RealAccountApiWritesEnabled);
    public int? NextValidOrderId { get; init; }
    public DateTimeOffset? ConnectedAtUtc { get; init; }
    public DateTimeOffset? LastDisconnectUtc { get; init; }
    public int ReconnectAttempt { get; init; }
    public string StatusMessage { get; init; } = "Disconnected";
    /// <summary>
    /// A non-null value blocks API write requests through ApiWriteRequestsAllowed.
    /// </summary>
    public CapturePauseInfo? CapturePause { get; init; }
}
