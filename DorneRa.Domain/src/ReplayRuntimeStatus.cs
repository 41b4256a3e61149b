namespace DorneRa.Domain;

/// <summary>
/// Historically timestamped account/feed facts backing missing-data, subscription, and
/// delay/staleness material. This is account or client-process state, not broker market truth:
/// a locally stale or unsubscribed feed is not evidence that the venue stopped.
/// </summary>
public sealed record ReplayRuntimeStatus(
    bool IsPresent,
    bool IsSubscribed,
    bool IsStale,
    InstrumentFeedStatus QuoteStatus,
    InstrumentFeedStatus BarsStatus,
    InstrumentFeedStatus TapeStatus,
    InstrumentFeedStatus DepthStatus,
    string? LastBrokerMessage,
    int? LastBrokerErrorCode,
    DateTimeOffset LastUpdatedUtc)
{
    /// <summary>
    /// Copies every field of the live state into an immutable record, so later changes to that
    /// state do not alter this snapshot; isPresent defaults to true.
    /// </summary>
    public static ReplayRuntimeStatus Capture(InstrumentRuntimeState state, bool isPresent = true) =>
        new(isPresent, state.IsSubscribed, state.IsStale, state.QuoteStatus, state.BarsStatus,
            state.TapeStatus, state.DepthStatus, state.LastBrokerMessage, state.LastBrokerErrorCode,
            state.LastUpdatedUtc);
}
