/*
 * Immutable record tracing a strategy order to its session frame, recordings, market sequence,
 * timing window, method and hashes of configuration and frame.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record StrategyOrderSource(
    string Key,
    string SessionId,
    long FrameIndex,
    string ObservationPath,
    string MarketRecordingPath,
    long MarketSequence,
    DateTimeOffset AvailableAtUtc,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset ValidUntilUtc,
    TimeSpan MinimumEntryInterval,
    string Method,
    string ConfigurationSha256,
    string FrameSha256)
{
    /// <summary>
    /// System.Text.Json skips this when null, as it does CombinedMember below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaperMandateId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CombinedPaperMemberSource? CombinedMember { get; init; }
}
