namespace DorneRa.Domain;

/// <summary>
/// Payload describing a paused precision capture.
/// </summary>
public sealed record CapturePauseInfo(
    string ConnectionEpoch,
    DateTimeOffset TimestampUtc,
    string Reason);
