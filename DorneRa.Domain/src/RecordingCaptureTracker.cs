/*
 * Tracks writer capture segments through a stream of replay events and reports whether every
 * segment was closed. The tracker keeps one entry per segment id (false once started, true once
 * completed) alongside running counters. Events must be fed in stream order, because a completion
 * seen before its start counts as unpaired. Summary copies the counters into an immutable record.
 * Its Closure and QualityMessage classify the result, and Combine adds several such records field
 * by field.
 */
using DorneRa.Domain;

namespace DorneRa.Domain;

public sealed record RecordingCaptureSummary(
    long StartedSegments = 0,
    long CompletedSegments = 0,
    long OpenSegments = 0,
    long UntrackedEvents = 0,
    long UnpairedCompletions = 0)
{
    /// <summary>
    /// Open wins over everything else, so 3 started with 2 completed gives Open whatever the other
    /// counts are. A summary with nothing started is Unknown, never Closed.
    /// </summary>
    public RecordingCaptureClosure Closure => OpenSegments > 0
        ? RecordingCaptureClosure.Open
        : StartedSegments > 0 && StartedSegments == CompletedSegments && UntrackedEvents == 0 && UnpairedCompletions == 0
            ? RecordingCaptureClosure.Closed
            : RecordingCaptureClosure.Unknown;

    public string QualityMessage => Closure switch
    {
        RecordingCaptureClosure.Open =>
            $"Capture is open or was interrupted: {OpenSegments} writer segment(s) have no close marker in this selected prefix. Untracked events: {UntrackedEvents}.",
        RecordingCaptureClosure.Closed =>
            "All selected writer segments have durable close markers. This does not prove continuous market coverage or broker-side completeness.",
        _ => $"Capture closure is unverified: untracked events {UntrackedEvents}, unmatched close markers {UnpairedCompletions}. Older recordings have no lifecycle evidence."
    };

    public static RecordingCaptureSummary Combine(IEnumerable<RecordingCaptureSummary> summaries)
    {
        var total = new RecordingCaptureSummary();
        // An empty sequence returns the all-zero summary, whose Closure is Unknown.
        foreach (var item in summaries)
            total = new RecordingCaptureSummary(
                total.StartedSegments + item.StartedSegments,
                total.CompletedSegments + item.CompletedSegments,
                total.OpenSegments + item.OpenSegments,
                total.UntrackedEvents + item.UntrackedEvents,
                total.UnpairedCompletions + item.UnpairedCompletions);
        return total;
    }
}

/// <summary>
/// Forward per-segment capture bookkeeping. Duplicate lifecycle markers and
/// unidentifiable untracked work are counted as unverified, never as closed.
/// </summary>
public sealed class RecordingCaptureTracker
{
    /// <summary>
    /// Ordinal comparison keeps ids that differ only in case as separate segments.
    /// </summary>
    private readonly Dictionary<string, bool> _segments = new(StringComparer.Ordinal);
    private long _started;
    private long _completed;
    private long _open;
    private long _untracked;
    private long _unpaired;

    public RecordingCaptureSummary Summary => new(_started, _completed, _open, _untracked, _unpaired);

    public void ObserveUntrackedEvent(bool regardlessOfOpen = false)
    {
        // A non-capture event counts as untracked only while no segment is open, unless the caller
        // forces the count.
        if (regardlessOfOpen || _open == 0) _untracked++;
    }

    public void Observe(ReplayEvent item)
    {
        if (item.Kind != ReplayEventKind.Capture)
        {
            // Capture metadata on any other kind of event is rejected rather than ignored.
            if (item.Capture is not null)
                throw new InvalidDataException("Capture metadata belongs only to a capture event.");
            ObserveUntrackedEvent();
            return;
        }

        RecordingCaptureEvent.Validate(item);
        var capture = item.Capture!;
        if (capture.Phase == RecordingCapturePhase.Started)
        {
            if (!_segments.TryAdd(capture.SegmentId, value: false))
                throw new InvalidDataException("Recording capture segment was started more than once.");
            _started++;
            _open++;
            return;
        }

        // A completion for an id that was never started is counted as unpaired and leaves the open
        // count untouched.
        if (_segments.TryGetValue(capture.SegmentId, out var alreadyCompleted))
        {
            if (alreadyCompleted)
                throw new InvalidDataException("Recording capture segment was completed more than once.");
            _completed++;
            _open--;
        }
        else
        {
            _unpaired++;
        }
        // The id is marked completed even when unpaired, so a second completion for it throws
        // instead of being counted twice.
        _segments[capture.SegmentId] = true;
    }
}
