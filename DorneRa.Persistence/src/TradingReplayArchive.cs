using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>Replay reader of a trading journal (formats up to 21, the capture-tracked one).</summary>
internal sealed class TradingReplayArchive() : BusinessReplayArchive<TradingEvent>("trading", 21, ReplayRecordingKind.Trading)
{
    /// <summary>The rules every recorded trading event meets; capture markers have their own.</summary>
    public static void Validate(TradingEvent item)
    {
        if (!Enum.IsDefined(item.Kind) || item.ReceivedAtUtc == default)
            throw new InvalidDataException("Invalid trading journal event.");
    }

    protected override RecordingCaptureEvent? CaptureOf(TradingEvent item) => item.Capture;

    protected override DateTimeOffset ReceivedAt(TradingEvent item) => item.ReceivedAtUtc;

    protected override void Check(TradingEvent item)
    {
        if (item.Capture is not null || item.Kind == TradingEventKind.Capture) BusinessCaptureReplay.Validate(item);
        else Validate(item);
    }

    protected override ReplayEvent ToReplay(TradingEvent item) => item.Capture is { } capture
        ? new() { Kind = ReplayEventKind.Capture, AvailableAtUtc = item.ReceivedAtUtc, Capture = capture }
        : new() { Kind = ReplayEventKind.Trading, AvailableAtUtc = item.ReceivedAtUtc, Trading = item };
}
