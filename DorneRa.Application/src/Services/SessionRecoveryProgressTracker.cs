/*
 * Folds each status update into a per-instrument entry, then recomputes one aggregate snapshot
 * over every entry seen so far. Within one recovery attempt (an unchanged SessionStart), bars,
 * available counts and fraction only grow and the loaded flag sticks, so later updates cannot move
 * progress backwards. A new SessionStart resets them. Each update gets a rising order stamp, which
 * picks the instrument shown in the detail line.
 */
namespace DorneRa.Application.Services;

/// Converts the native status of every known instrument and period into one bounded, honest session-recovery signal.
public sealed class SessionRecoveryProgressTracker
{
    /// <summary>
    /// Keys compare case-insensitively, so keys differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented before each store, so every later update carries a strictly larger stamp.
    /// </summary>
    private long _order;

    public SessionRecoveryProgressSnapshot Observe(SessionRecoveryStatus status)
    {
        _entries.TryGetValue(status.InstrumentKey, out var previous);
        // A differing SessionStart starts a fresh attempt and drops the previous values.
        var sameAttempt = previous is not null && previous.Status.SessionStart == status.SessionStart;
        var loaded = status.Stage is "Complete" or "Empty" || sameAttempt && previous!.Loaded;
        var bars = sameAttempt ? Math.Max(previous!.Bars, status.Events) : status.Events;
        // Zero total windows gives 0, and 3 of 4 windows gives 0.75; a loaded entry is stored as 1
        // instead.
        var fraction = status.TotalWindows > 0 ? Math.Clamp(status.CompletedWindows / (double)status.TotalWindows, 0, 1) : 0;
        if (sameAttempt) fraction = Math.Max(previous!.Fraction, fraction);
        // An Incomplete message survives later non-terminal stages of the same attempt and is
        // cleared by Complete, Empty or a new attempt.
        var failure = status.Stage == "Incomplete" ? status.Message :
            sameAttempt && status.Stage is not ("Complete" or "Empty") ? previous!.Failure : null;
        _entries[status.InstrumentKey] = new Entry(status, loaded, bars, loaded ? 1 : fraction, failure,
            sameAttempt ? Math.Max(previous!.Available, status.AvailableBars) : status.AvailableBars, ++_order);

        var all = _entries.Values.ToArray();
        // Live entries are still working; loaded live entries count as refreshing, unloaded ones
        // as pending.
        var live = all.Where(e => e.Status.Stage is not ("Complete" or "Empty" or "Incomplete" or "Waiting" or "Paused")).ToArray();
        var pending = live.Count(e => !e.Loaded);
        var refreshing = live.Count(e => e.Loaded);
        var incomplete = all.Count(e => e.Failure is not null);
        var awaiting = all.Count(e => e.Status.Stage == "Waiting");
        // True only when every entry, earlier instruments included, is Paused.
        var paused = all.All(e => e.Status.Stage == "Paused");
        // Prefers the newest actively fetching entry, then the newest other non-Queued live one,
        // then the newest Incomplete one, then the newest overall; the dictionary holds the
        // just-stored key, so First cannot throw.
        var current = live.Where(e => e.Status.Stage is "BARS" or "Cloud" or "Cloud pending" or "Pacing")
            .OrderByDescending(e => e.Order).FirstOrDefault()
            ?? live.Where(e => e.Status.Stage is not "Queued").OrderByDescending(e => e.Order).FirstOrDefault()
            ?? all.Where(e => e.Status.Stage == "Incomplete").OrderByDescending(e => e.Order).FirstOrDefault()
            ?? all.OrderByDescending(e => e.Order).First();

        var loadedInstruments = all.Count(e => e.Loaded);
        var fractionSum = all.Sum(e => e.Fraction);
        var headline = $"Session bars · {loadedInstruments}/{all.Length} checked" +
            (paused ? " · paused" : "") +
            (pending > 0 ? $" · {pending} pending" : "") +
            (refreshing > 0 ? $" · {refreshing} refreshing" : "") +
            (incomplete > 0 ? $" · {incomplete} incomplete" : "") +
            (awaiting > 0 ? $" · {awaiting} awaiting session" : "");
        var phase = current.Status.Stage switch
        {
            "Cloud" => $"Cloud · {current.Available:N0} bars",
            "BARS" => $"IB · {current.Bars:N0} received",
            "Local" or "Cache" => "Checking local bars…",
            "Queued" => "Waiting for recovery",
            "Pacing" => "Waiting for IB request limit",
            "Cloud pending" => "Cloud unavailable · checking IB",
            "Incomplete" => "Recovery incomplete",
            "Complete" => current.Status.Context ?? $"Up to date · {current.Available:N0} bars",
            "Empty" => current.Status.Context ?? "Checked · no bars",
            "Waiting" => "Waiting for session",
            _ => $"Checking · {current.Available:N0} bars"
        };
        // all.Length is at least one here; one Complete entry plus one at 3/4 gives 100 * 1.75 / 2
        // = 87.5 percent.
        return new SessionRecoveryProgressSnapshot(loadedInstruments, all.Length, pending, refreshing, incomplete,
            100 * fractionSum / all.Length, fractionSum == 0 && live.Length > 0 && live.All(e => e.Status.TotalWindows == 0),
            headline, paused ? "Recovery paused · live stays on" : $"{current.Status.Symbol} · {phase}",
            string.Join(Environment.NewLine, all.Select(e =>
                $"{e.Status.Symbol} · {e.Status.Stage} · {e.Status.CompletedWindows}/{e.Status.TotalWindows} intervals · {e.Available:N0} bars available · {e.Bars:N0} recovered from IB · {e.Status.Message}" +
                ((e.Failure is not null && e.Status.Stage != "Incomplete") ? " Last incomplete recovery: " + e.Failure : "")))) {
            // True only when every entry has reached Complete or Empty.
            IsComplete = all.All(e => e.Status.Stage is "Complete" or "Empty")
        };
    }

    private sealed record Entry(SessionRecoveryStatus Status, bool Loaded, long Bars, double Fraction, string? Failure, long Available, long Order);
}
