/*
 * Paces repair requests for Base100 anchors: callers enqueue requests, a dispatcher polls
 * TryDequeueReady to take the next one when the limits allow, and the worker reports the outcome
 * through one of the Mark methods. All collections are guarded by the single sync lock and are
 * kept in step, so a request key is never in both pendingByKey and activeKeys. A per-key status
 * record is updated at each step and kept after the request ends. The completion time feeds the
 * spacing check that TryEnqueue applies before accepting the same key again.
 */
namespace DorneRa.Application.Services;

public sealed class Base100AnchorBackfillQueue
{
    private readonly Base100AnchorBackfillOptions options;
    private readonly object sync = new();
    /// <summary>
    /// FIFO order of waiting requests; pendingByKey mirrors it for duplicate lookups, so the two
    /// are always added to and removed from together.
    /// </summary>
    private readonly Queue<Base100AnchorBackfillRequest> pending = new();
    private readonly Dictionary<string, Base100AnchorBackfillRequest> pendingByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys dispatched but not yet passed to a Mark method; its count is compared with
    /// MaxConcurrentRequests.
    /// </summary>
    private readonly HashSet<string> activeKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dispatch times still inside the current RequestWindow, oldest first, forming a sliding
    /// window that TrimDispatchWindow prunes from the front.
    /// </summary>
    private readonly Queue<DateTimeOffset> dispatchedAtUtc = new();
    private readonly Dictionary<string, DateTimeOffset> lastDispatchByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest terminal time per key, read by TryEnqueue to refuse a key that finished too recently.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> lastCompletionByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last known status per key; each state change replaces the previous record, and the record
    /// stays after the request ends.
    /// </summary>
    private readonly Dictionary<string, Base100AnchorBackfillStatus> statusesByKey = new(StringComparer.OrdinalIgnoreCase);

    public Base100AnchorBackfillQueue(Base100AnchorBackfillOptions? options = null)
    {
        // A missing options object falls back to the defaults, and either one is passed through
        // Normalize before use.
        this.options = (options ?? Base100AnchorBackfillOptions.Default).Normalize();
    }

    public Base100AnchorBackfillOptions Options => options;

    public int PendingCount
    {
        get
        {
            lock (sync)
            {
                // pendingByKey holds one entry per queued request, so its count matches the
                // queue's.
                return pendingByKey.Count;
            }
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (sync)
            {
                return activeKeys.Count;
            }
        }
    }

    public IReadOnlyList<Base100AnchorBackfillRequest> SnapshotPending()
    {
        lock (sync)
        {
            return pending.ToArray();
        }
    }

    public IReadOnlyList<Base100AnchorBackfillStatus> SnapshotStatuses()
    {
        lock (sync)
        {
            // Newest change first; the array is built under the lock, so callers can enumerate it
            // without holding sync.
            return statusesByKey.Values
                .OrderByDescending(status => status.LastUpdatedUtc)
                .ToArray();
        }
    }

    public bool TryEnqueue(Base100AnchorBackfillRequest request)
    {
        lock (sync)
        {
            // Anchor may be null, hence the null-conditional; a request without an instrument key
            // or anchor id is refused rather than queued.
            if (string.IsNullOrWhiteSpace(request.InstrumentKey) ||
                string.IsNullOrWhiteSpace(request.Anchor?.Id))
            {
                return false;
            }

            // The stored copy carries the normalized instrument key, and the caller's record is
            // left as it was.
            var normalizedRequest = request with
            {
                InstrumentKey = Base100AnchorBackfillRequest.NormalizeInstrumentKey(request.InstrumentKey),
            };

            // The comparers ignore case, so keys that differ only in letter case count as
            // duplicates; a duplicate returns false without changing any state.
            if (pendingByKey.ContainsKey(normalizedRequest.RequestKey) ||
                activeKeys.Contains(normalizedRequest.RequestKey))
            {
                return false;
            }

            // Spacing is measured from the request's own EnqueuedAtUtc, not the current time: with
            // 10 minutes of spacing, a key completed at 12:00 and re-enqueued with a 12:05 stamp
            // is refused, while a 12:10 stamp is accepted. A zero or negative spacing turns the
            // check off.
            if (options.CompletedRequestSpacing > TimeSpan.Zero &&
                lastCompletionByKey.TryGetValue(normalizedRequest.RequestKey, out var lastCompletedUtc) &&
                normalizedRequest.EnqueuedAtUtc.ToUniversalTime() - lastCompletedUtc < options.CompletedRequestSpacing)
            {
                return false;
            }

            pending.Enqueue(normalizedRequest);
            pendingByKey.Add(normalizedRequest.RequestKey, normalizedRequest);
            SetStatus(
                normalizedRequest,
                Base100AnchorBackfillState.Pending,
                $"Base100 {normalizedRequest.Anchor.Id} pending archive/runtime repair.");
            return true;
        }
    }

    /// <summary>
    /// The checks run in a fixed order, so waitReason names the first limit that blocks: empty
    /// queue, concurrency, identical-request spacing, then the rate window. Only the head of the
    /// queue is considered, so a head that is held back also holds back every request behind it.
    /// </summary>
    public bool TryDequeueReady(
        DateTimeOffset nowUtc,
        out Base100AnchorBackfillRequest? request,
        out string waitReason)
    {
        lock (sync)
        {
            nowUtc = nowUtc.ToUniversalTime();
            // Pruning first makes dispatchedAtUtc.Count reflect only the current window before it
            // is compared with MaxRequestsPerWindow.
            TrimDispatchWindow(nowUtc);
            request = null;
            waitReason = string.Empty;

            if (pending.Count == 0)
            {
                waitReason = "No Base100 anchor backfill request is pending.";
                return false;
            }

            if (activeKeys.Count >= options.MaxConcurrentRequests)
            {
                waitReason = $"Base100 anchor backfill concurrency limit reached ({options.MaxConcurrentRequests}).";
                return false;
            }

            var candidate = pending.Peek();
            if (lastDispatchByKey.TryGetValue(candidate.RequestKey, out var lastDispatch) &&
                nowUtc - lastDispatch < options.IdenticalRequestSpacing)
            {
                waitReason = $"Identical Base100 anchor backfill request must wait {options.IdenticalRequestSpacing.TotalSeconds:0} seconds.";
                return false;
            }

            if (dispatchedAtUtc.Count >= options.MaxRequestsPerWindow)
            {
                waitReason = $"Base100 anchor backfill pacing window is full ({options.MaxRequestsPerWindow} per {options.RequestWindow}).";
                return false;
            }

            // The key leaves pending and becomes active, and its dispatch time enters both the
            // window and the per-key spacing map, all under the same lock.
            request = pending.Dequeue();
            pendingByKey.Remove(request.RequestKey);
            activeKeys.Add(request.RequestKey);
            dispatchedAtUtc.Enqueue(nowUtc);
            lastDispatchByKey[request.RequestKey] = nowUtc;
            SetStatus(request, Base100AnchorBackfillState.Running, $"Base100 {request.Anchor.Id} repair running.");
            return true;
        }
    }

    /// <summary>
    /// Each Mark method ends a request through MarkTerminal with its own state; MarkFailed and
    /// MarkSkipped fall back to a default text naming the anchor when their message is blank.
    /// </summary>
    public void MarkLoadedFromArchive(Base100AnchorBackfillRequest request, int barCount, DateTimeOffset? completedAtUtc = null)
        => MarkTerminal(request, Base100AnchorBackfillState.LoadedFromArchive, $"Base100 {request.Anchor.Id} loaded {barCount} archived bars.", completedAtUtc);

    public void MarkCompleted(Base100AnchorBackfillRequest request, DateTimeOffset? completedAtUtc = null)
        => MarkTerminal(request, Base100AnchorBackfillState.Backfilled, $"Base100 {request.Anchor.Id} backfilled from broker.", completedAtUtc);

    public void MarkFailed(Base100AnchorBackfillRequest request, string message, DateTimeOffset? completedAtUtc = null)
        => MarkTerminal(request, Base100AnchorBackfillState.Failed, string.IsNullOrWhiteSpace(message) ? $"Base100 {request.Anchor.Id} failed." : message, completedAtUtc);

    public void MarkSkipped(Base100AnchorBackfillRequest request, string message, DateTimeOffset? completedAtUtc = null)
        => MarkTerminal(request, Base100AnchorBackfillState.Skipped, string.IsNullOrWhiteSpace(message) ? $"Base100 {request.Anchor.Id} skipped." : message, completedAtUtc);

    private void MarkTerminal(
        Base100AnchorBackfillRequest request,
        Base100AnchorBackfillState state,
        string message,
        DateTimeOffset? completedAtUtc = null)
    {
        lock (sync)
        {
            // A blank key returns early and leaves all state untouched.
            if (string.IsNullOrWhiteSpace(request.RequestKey))
            {
                return;
            }

            // An explicit completion time lets callers set the recorded time. Without one, the
            // current time is used, and that value starts the completion spacing checked by
            // TryEnqueue.
            var completedUtc = (completedAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
            activeKeys.Remove(request.RequestKey);
            lastCompletionByKey[request.RequestKey] = completedUtc;
            SetStatus(request, state, message, completedUtc);
        }
    }

    private void SetStatus(
        Base100AnchorBackfillRequest request,
        Base100AnchorBackfillState state,
        string message,
        DateTimeOffset? timestampUtc = null)
    {
        // Takes no lock of its own; every caller already holds sync.
        statusesByKey[request.RequestKey] = new Base100AnchorBackfillStatus
        {
            RequestKey = request.RequestKey,
            InstrumentKey = request.InstrumentKey,
            AnchorId = request.Anchor.Id,
            MarketDate = request.MarketDate,
            State = state,
            LastUpdatedUtc = (timestampUtc ?? DateTimeOffset.UtcNow).ToUniversalTime(),
            Message = message,
        };
    }

    private void TrimDispatchWindow(DateTimeOffset nowUtc)
    {
        // An entry expires once it is exactly RequestWindow old: with a one-minute window, a
        // dispatch at 12:00:00 stops counting at 12:01:00.
        while (dispatchedAtUtc.TryPeek(out var dispatchedUtc) && nowUtc - dispatchedUtc >= options.RequestWindow)
        {
            dispatchedAtUtc.Dequeue();
        }
    }
}
