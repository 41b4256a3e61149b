using System.IO;

namespace DorneRa.Domain;

/// <summary>
/// A capture lifecycle boundary. It has no feed instrument or application payload;
/// materialization uses it to open or close exactly one replay timeline.
/// </summary>
public sealed record RecordingCaptureEvent(
    string SegmentId,
    RecordingCapturePhase Phase,
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// Throws InvalidDataException unless the event is a pure capture boundary carrying nothing
    /// else.
    /// </summary>
    public static void Validate(ReplayEvent item)
    {
        var capture = item.Capture;
        // SegmentId must be 32 hex digits without hyphens ("N" format) and not all zero; the
        // instrument key must be exactly empty, and every payload null with IsContext false.
        if (item.Kind != ReplayEventKind.Capture ||
            capture is null ||
            !Guid.TryParseExact(capture.SegmentId, "N", out var parsed) ||
            parsed == Guid.Empty ||
            !Enum.IsDefined(capture.Phase) ||
            capture.ObservedAtUtc == default ||
            item.InstrumentKey != string.Empty ||
            item.IsContext ||
            item.Ingress is not null ||
            item.Definition is not null ||
            item.Quote is not null ||
            item.Bar is not null ||
            item.HistoricalBar is not null ||
            item.DailyBar is not null ||
            item.Trade is not null ||
            item.Depth is not null ||
            item.Trading is not null ||
            item.Portfolio is not null)
            throw new InvalidDataException(
                "Invalid recording capture lifecycle event.");
    }
}
