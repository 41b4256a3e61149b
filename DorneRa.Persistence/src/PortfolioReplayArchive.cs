/*
 * Turns recorded portfolio journal events into replay events for the shared business replay
 * reader. Each event is checked first: capture markers by the capture rules, all others by
 * Validate. It then becomes a Capture or a Portfolio replay event, timed at its receipt.
 */
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>Replay reader of a portfolio journal (formats up to 3, the capture-tracked one).</summary>
internal sealed class PortfolioReplayArchive() : BusinessReplayArchive<PortfolioEvent>("portfolio", 3, ReplayRecordingKind.Portfolio)
{
    /// <summary>The rules every recorded portfolio event meets; capture markers have their own.</summary>
    public static void Validate(PortfolioEvent item)
    {
        // An unknown kind, or a receipt time left at its default value, makes the event invalid.
        if (!Enum.IsDefined(item.Kind) || item.ReceivedAtUtc == default)
            throw new InvalidDataException("Invalid portfolio journal event.");
    }

    protected override RecordingCaptureEvent? CaptureOf(PortfolioEvent item) => item.Capture;

    protected override DateTimeOffset ReceivedAt(PortfolioEvent item) => item.ReceivedAtUtc;

    protected override void Check(PortfolioEvent item)
    {
        // An event counts as a capture marker if it carries a capture or has the Capture kind.
        if (item.Capture is not null || item.Kind == PortfolioEventKind.Capture) BusinessCaptureReplay.Validate(item);
        else Validate(item);
    }

    protected override ReplayEvent ToReplay(PortfolioEvent item) => item.Capture is { } capture
        ? new() { Kind = ReplayEventKind.Capture, AvailableAtUtc = item.ReceivedAtUtc, Capture = capture }
        : new() { Kind = ReplayEventKind.Portfolio, AvailableAtUtc = item.ReceivedAtUtc, Portfolio = item };
}
