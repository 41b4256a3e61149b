/*
 * Rations historical requests across processes by keeping a JSON list of timestamped, weighted
 * reservations in a shared file, guarded by an exclusive lock file beside it. Each public entry
 * point opens the lock, reads the list, changes it and writes it back through a temporary file
 * before releasing the lock. RequiredDelay holds the pacing rule and turns the recent list into
 * how long a caller must still wait. ReserveAsync retries until it can record a reservation,
 * TryReserveRepairAsync answers once with a retry time, and RecordCooldownAsync adds a marker that
 * holds back later reservations for ten minutes.
 */
using System.IO;
using System.Text.Json;

namespace DorneRa.Streaming;

public sealed class SharedHistoricalRequestBudget(string path, TimeProvider? time = null) {
    public static string DefaultPath => DorneRa.Domain.LocalDataDirectory.Combine(["cloud", "ib-historical-budget.json"]);
    private string path = path;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// At most twelve repair confirmation markers may sit inside the ten-minute window before
    /// further repairs must wait.
    /// </summary>
    private const int AutomaticConfirmationLimit = 12;
    /// <summary>
    /// Returns null when the reservation was recorded, otherwise the earliest time worth trying
    /// again; it never waits itself.
    /// </summary>
    public async Task<DateTimeOffset?> TryReserveRepairAsync(string fingerprint, int weight, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        FileStream fileLock;
        try {
            // FileShare.None makes this open exclusive across processes, so a second holder's open
            // throws IOException.
            fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException) {
            // When the lock is busy, the caller is told to retry in five seconds instead of
            // waiting here.
            return _time.GetUtcNow().AddSeconds(5);
        }
        await using (fileLock) {
            List<Reservation> requests = File.Exists(path) ? JsonSerializer.Deserialize<List<Reservation>>(await File.ReadAllTextAsync(path, token)) ?? throw new InvalidDataException("The shared IB request budget is invalid.") : [];
            DateTimeOffset now = _time.GetUtcNow();
            // Entries at least ten minutes old no longer count toward any limit, so they are
            // dropped before the file is rewritten.
            requests.RemoveAll(e => e.At <= now.AddMinutes(-10));
            TimeSpan delay = RequiredDelay(requests, now, weight, fingerprint);
            Reservation[] confirmations = requests.Where(e => e.Fingerprint.StartsWith("schedule:opportunistic-repair:", StringComparison.Ordinal)).OrderBy(e => e.At).ToArray();
            if (confirmations.Length >= AutomaticConfirmationLimit) {
                // Index ^12 is the oldest of the latest twelve markers; once it is ten minutes and
                // 20 ms old, only eleven remain in the window.
                TimeSpan confirmationDelay = confirmations[^AutomaticConfirmationLimit].At.AddMinutes(10).AddMilliseconds(20) - now;
                if (confirmationDelay > delay) {
                    delay = confirmationDelay;
                }
            }
            if (delay > TimeSpan.Zero) {
                return now + delay;
            }
            requests.Add(new(now, weight, fingerprint));
            // The marker starts with "schedule:", so IsOpportunisticRepair leaves it out of the 45
            // weight sum, but it counts toward the twelve-marker limit.
            requests.Add(new(now, 1, "schedule:opportunistic-repair:" + fingerprint));
            string temporary = path + ".tmp";
            // Moving a finished temporary file over the budget file replaces it in one step
            // instead of leaving a half-written list.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(requests), token); File.Move(temporary, path, overwrite: true); return null;
        }
    }

    /// <summary>
    /// Filters to the ten-minute window itself, so callers may pass an unpruned list.
    /// </summary>
    public static TimeSpan RequiredDelay(IReadOnlyList<Reservation> requests, DateTimeOffset now, int weight, string fingerprint) {
        if (weight is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(weight));
        Reservation[] recent = requests.Where(r => r.At > now.AddMinutes(-10)).OrderBy(r => r.At).ToArray();
        // Consecutive reservations are spaced at least 2.1 seconds after the newest one.
        DateTimeOffset earliest = recent.Length == 0 ? now : recent[^1].At.AddSeconds(2.1);
        Reservation? lastSameFingerprint = recent.LastOrDefault(r => r.Fingerprint == fingerprint);
        // A repeated fingerprint must also wait 15 seconds after its own last reservation.
        if (lastSameFingerprint is not null && lastSameFingerprint.At.AddSeconds(15) > earliest)
            earliest = lastSameFingerprint.At.AddSeconds(15);
        Reservation? cooldown = recent.LastOrDefault(r => r.Fingerprint == "ib:pacing-cooldown");
        // A cooldown marker delays every fingerprint until ten minutes after it.
        if (cooldown is not null && cooldown.At.AddMinutes(10) > earliest)
            earliest = cooldown.At.AddMinutes(10);
        // Opportunistic gap catch-up may wait until the shared pacing
        // limiter has fallen below the remote 45-event limit.
        if (IsOpportunisticRepair(fingerprint)) {
            Reservation[] opportunities = [.. recent.Where(r => IsOpportunisticRepair(r.Fingerprint))];
            // Example: recent weights total 44 and the new weight is 2, so pending is 46; if the
            // oldest weighs 1, its expiry brings pending to 45 and the wait ends ten minutes and
            // 20 ms after it.
            int pending = opportunities.Sum(r => r.Weight)
                + weight;
            foreach (Reservation old in opportunities) {
                if (pending <= 45) break;
                DateTimeOffset eligible = old.At.AddMinutes(10).AddMilliseconds(20);
                if (eligible > earliest) earliest = eligible;
                pending -= old.Weight;
            }
        }
        return earliest <= now ? TimeSpan.Zero : earliest - now;
    }

    /// <summary>
    /// Retries the lock every 50 ms instead of giving up, and does not prune old entries.
    /// </summary>
    public async Task RecordCooldownAsync(CancellationToken token) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        while (true) {
            token.ThrowIfCancellationRequested();
            FileStream? fileLock;
            try {
                fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                await Task.Delay(TimeSpan.FromMilliseconds(50), _time, token);
                continue;
            }
            await using (fileLock) {
                List<Reservation> requests = File.Exists(path) ? JsonSerializer.Deserialize<List<Reservation>>(await File.ReadAllTextAsync(path, token)) ?? throw new InvalidDataException("The shared IB request budget is invalid.") : [];
                requests.Add(new(_time.GetUtcNow(), 1, "ib:pacing-cooldown"));
                string temporary = path + ".tmp";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(requests), token);
                File.Move(temporary, path, overwrite: true);
                return;
            }
        }
    }
    public async Task ReserveAsync(string fingerprint, int weight, CancellationToken token, Action<DateTimeOffset?>? waiting = null, Action? beforeRequest = null) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        while (true) {
            token.ThrowIfCancellationRequested();
            // Runs on each attempt and again just before the reservation is recorded.
            beforeRequest?.Invoke();
            FileStream? fileLock;
            try {
                fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                await Task.Delay(TimeSpan.FromMilliseconds(50), _time, token);
                continue;
            }
            TimeSpan delay;
            await using (fileLock) {
            List<Reservation> requests = File.Exists(path) ? JsonSerializer.Deserialize<List<Reservation>>(await File.ReadAllTextAsync(path, token)) ?? throw new InvalidDataException("The shared IB request budget is invalid.") : [];
            DateTimeOffset now = _time.GetUtcNow();
            // The delay is computed before pruning, which RequiredDelay tolerates because it
            // filters the window itself.
            delay = RequiredDelay(requests, now, weight, fingerprint);
            if (delay == TimeSpan.Zero) {
                beforeRequest?.Invoke();
                requests.RemoveAll(e => e.At <= now.AddMinutes(-10));
                requests.Add(new(now, weight, fingerprint));
                string temporary = path + ".tmp";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(requests), token);
                File.Move(temporary, path, overwrite: true);
                waiting?.Invoke(null);
                return;
            }
            }
            // Leaving the using block released the lock, so other processes can reserve while this
            // one sleeps; waiting is cleared with null even when cancellation ends the delay.
            waiting?.Invoke(_time.GetUtcNow() + delay);
            try { await Task.Delay(delay, _time, token); }
            finally { waiting?.Invoke(null); }
        }
    }
    /// <summary>
    /// Any key without the "ticks:" or "schedule:" prefix, other than the cooldown marker, is
    /// treated as a repair.
    /// </summary>
    internal static bool IsOpportunisticRepair(string key) =>
        !key.StartsWith("ticks:", StringComparison.Ordinal) &&
        !key.StartsWith("schedule:", StringComparison.Ordinal) &&
        key != "ib:pacing-cooldown";
    public sealed record Reservation(DateTimeOffset At, int Weight, string Fingerprint);
}
