using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Turns broker feed answers into stored capabilities. Only a refusal the broker ties to the
/// account or the contract disables an optional feed; any other failure is retried.
/// </summary>
public static class BrokerCapabilityClassifier
{
    // Market data not subscribed, additional subscription required, or no deep book for this
    // contract: the answer stays the same until the account changes.
    private static readonly int[] CapabilityErrorCodes = [354, 10089, 10090, 10091, 10092];

    /// <summary>
    /// Null means the answer says nothing about the capability (for example a feed the user
    /// switched off) and nothing is stored.
    /// </summary>
    public static InstrumentFeedStateKind? ClassifySubscriptionResult(BrokerFeedSubscriptionResult result) => result.State switch
    {
        BrokerFeedSubscriptionState.Accepted or BrokerFeedSubscriptionState.AlreadyActive => InstrumentFeedStateKind.Live,
        BrokerFeedSubscriptionState.Skipped when result.IsBrokerCapabilitySkip => InstrumentFeedStateKind.Unsupported,
        BrokerFeedSubscriptionState.Failed when result.ErrorCode is { } code && CapabilityErrorCodes.Contains(code) => InstrumentFeedStateKind.Unsupported,
        BrokerFeedSubscriptionState.Failed => InstrumentFeedStateKind.Error,
        _ => null
    };

    /// <summary>Level 1 quotes are never disabled, whatever was stored for them.</summary>
    public static bool ShouldDisableOptionalFeed(BrokerFeedCapability capability) =>
        capability.Feed != BrokerFeedKind.Quote && capability.State == InstrumentFeedStateKind.Unsupported;
}
