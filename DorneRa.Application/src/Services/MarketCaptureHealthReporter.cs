/*
 * Turns per-stage capture queue snapshots into diagnostics events while keeping repeated readings
 * out of the log. Observe classifies each snapshot as Info, Warning or Error, formats a message
 * plus a JSON payload, and remembers the severity and time it last emitted for that stage. A stage
 * whose severity is unchanged stays silent until 30 seconds have passed, so an unchanged state is
 * repeated once per interval as a heartbeat. That memory lives on the instance and carries from
 * one Observe call to the next.
 */
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Turns broker-neutral capture queue observations into actionable diagnostics
/// without recording the steady-state message pump's every queue poll.
/// </summary>
public sealed class MarketCaptureHealthReporter
{
    readonly TimeProvider _clock;
    /// <summary>
    /// Keyed by queue stage; holds the severity and monotonic timestamp of the last event emitted
    /// for that stage, not of the last snapshot seen.
    /// </summary>
    readonly Dictionary<string, (BrokerDiagnosticSeverity Severity, long Timestamp)> _reported = [];

    public MarketCaptureHealthReporter(TimeProvider? clock = null) =>
        _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Returns transitions and a heartbeat. Healthy observations and constant
    /// pressure intentionally reveal no counters until recovery or a heartbeat.
    /// </summary>
    public IReadOnlyList<IBrokerDiagnosticsEvent> Observe(IReadOnlyList<MarketCaptureQueueSnapshot> queues)
    {
        var now = _clock.GetTimestamp();
        var events = new List<IBrokerDiagnosticsEvent>();
        foreach (var queue in queues)
        {
            var severity = Classify(queue);
            var previouslyReported = _reported.TryGetValue(queue.Stage, out var previous);
            // Same severity within 30 seconds is dropped; a change of severity or an older report
            // emits. Example: Warning at 0 s is emitted, Warning at 10 s dropped, Warning at 31 s
            // emitted again.
            if (previouslyReported && severity == previous.Severity &&
                _clock.GetElapsedTime(previous.Timestamp, now) < TimeSpan.FromSeconds(30))
                continue;

            // Recovery means a stage previously reported above Info now reads Info; a first-ever
            // Info reading is not a recovery.
            var recovered = previouslyReported && previous.Severity != BrokerDiagnosticSeverity.Info
                && severity == BrokerDiagnosticSeverity.Info;
            // A writer error outranks every other wording, including recovery.
            var state = queue.ErrorType is not null ? "writer failed"
                : recovered ? "queue pressure cleared" : severity == BrokerDiagnosticSeverity.Warning ? "queue pressure" : "queue observation";
            var archive = queue.ArchiveWrites is { } durable
                ? $" Archive: {durable.ConfirmedRecords:N0} records confirmed, {durable.InFlightRecords:N0} in flight ({durable.BufferedRecords:N0} buffered for {durable.OldestBufferedAge?.TotalSeconds ?? 0:N0} s, write {durable.OldestInFlightAge?.TotalMilliseconds ?? 0:N0} ms), {durable.UnconfirmedFailedRecords:N0} unconfirmed after failure."
                : "";
            events.Add(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = _clock.GetUtcNow(),
                Kind = BrokerDiagnosticKind.Capture,
                Severity = severity,
                Source = $"capture-{queue.Stage}",
                Message = $"Capture {queue.Stage}: {state}; {queue.Queued:N0}/{(queue.Capacity?.ToString() ?? "unbounded")} queued (peak {queue.HighWatermark:N0}), {queue.WaitingWriters:N0} writers waiting (oldest {queue.OldestWriterWait?.TotalMilliseconds ?? 0:N0} ms), oldest queued {queue.OldestQueuedAge?.TotalMilliseconds ?? 0:N0} ms.{archive}",
                Payload = JsonSerializer.Serialize(queue)
            });
            // The timestamp is only refreshed when an event is emitted, so the 30-second interval
            // counts from the last emission.
            _reported[queue.Stage] = (severity, now);
        }
        return events;
    }

    static BrokerDiagnosticSeverity Classify(MarketCaptureQueueSnapshot queue)
    {
        // The lifted comparison is false when there is no archive, so only a reported writer error
        // or records left unconfirmed after a failure make an Error.
        if (queue.ErrorType is not null || queue.ArchiveWrites?.UnconfirmedFailedRecords > 0)
            return BrokerDiagnosticSeverity.Error;
        // Any two-second wait or write, a buffer held 30 seconds past its window, or a queue at
        // least 80% full gives Warning. The fill test multiplies in long to avoid overflow:
        // capacity 1000 with 800 queued gives 4000 >= 4000, Warning; 799 gives 3995, Info. Without
        // a capacity, 10,000 queued is the limit. Null ages compare as false.
        return queue.OldestQueuedAge >= TimeSpan.FromSeconds(2) || queue.OldestWriterWait >= TimeSpan.FromSeconds(2)
            || queue.ArchiveWrites?.OldestInFlightAge >= TimeSpan.FromSeconds(2)
            || (queue.ArchiveWrites is { OldestBufferedAge: { } buffered } writes
                && buffered >= (writes.BufferWindow ?? TimeSpan.Zero) + TimeSpan.FromSeconds(30))
            || (queue.Capacity is { } capacity ? queue.Queued * 5L >= capacity * 4L : queue.Queued >= 10_000)
                ? BrokerDiagnosticSeverity.Warning
                : BrokerDiagnosticSeverity.Info;
    }
}
