namespace DorneRa.Domain;

/// <summary>
/// Distinguishes persisted recording families without requiring callers to inspect envelope
/// payload media types.
/// </summary>
/// <remarks>A single atomic trading capture contains one reset-flagged snapshot that
/// brackets the trading collector's complete-state sequence. The family's subscriptionId remains
/// the new-generation discriminator --- the snapshot is not a generation boundary by itself --- and a future final-state case
/// adds new values rather than insert or reorder existing shared ordinals. Discovered market
/// recordings are open-ended, endpoint-range and delta replay, never a full-capture restore.</remarks>
public enum ReplayRecordingKind
{
    /// <summary>
    /// Values must only be appended, never inserted or reordered, because the ordinals are shared.
    /// CloudMarket is listed separately from Market.
    /// </summary>
    Market,
    Portfolio,
    Combined,
    Trading,
    CloudMarket
}

/// <summary>Durable provenance values for one replay-session hours interpretation.</summary>
/// <remarks>String constants preserve the stable command and JSON schemas without retaining
/// internal Infrastructure types in the application or Avalonia layers.</remarks>
public static class ReplaySessionScheduleSources
{
    /// <summary>
    /// These strings go into command and JSON schemas, so changing their text breaks persisted
    /// sessions.
    /// </summary>
    public const string BrokerContractDetails = "broker-contract-details";
    public const string OperatorReviewedOverride = "operator-reviewed-override";
}
