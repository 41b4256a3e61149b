/*
 * Defines the request for a daily-bar history backfill and a queue that paces these requests. The
 * pacing works like the Base100 anchor queue: duplicates are refused by key, concurrency is
 * capped, identical dispatches are spaced, and a sliding window limits the request rate. Create
 * builds a request for the previous business date, TryDequeueReady hands requests out when the
 * limits allow, and MarkCompleted frees the concurrency slot. This queue keeps no status records
 * and no completion spacing, so a finished key can be enqueued again at once.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The property defaults, including the UtcNow timestamps taken when a record is built, apply to
/// any request not made through Create.
/// </summary>
public sealed record DailyBarBackfillRequest
{
    public bool PreserveObservedPreviousClose { get; init; }
    public string InstrumentKey { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public DateTimeOffset EndTimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public TimeSpan Duration { get; init; } = TimeSpan.FromDays(21);
    public string BarSize { get; init; } = "1 day";
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; } = true;
    public int DateFormat { get; init; } = 1;
    public string TimeZoneId { get; init; } = WorkspaceTimeZone.DefaultId;
    public DateTimeOffset EnqueuedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// One request per instrument per date: the key joins the normalized instrument key, a fixed
    /// marker and the date.
    /// </summary>
    public string RequestKey => CreateRequestKey(InstrumentKey, Date);

    public static DailyBarBackfillRequest Create(
        string instrumentKey,
        DateTimeOffset nowUtc,
        string? timeZoneId = null,
        Base100AnchorBackfillOptions? options = null)
    {
        var resolvedOptions = (options ?? Base100AnchorBackfillOptions.Default).Normalize();
        var resolvedTimeZoneId = string.IsNullOrWhiteSpace(timeZoneId) ? WorkspaceTimeZone.DefaultId : timeZoneId;
        var timeZone = WorkspaceTimeZone.Resolve(resolvedTimeZoneId);
        // Today is taken in the workspace time zone, not in UTC, so near midnight the date can
        // differ from the UTC date.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, timeZone).Date);

        // WhatToShow and DateFormat come from the normalized options, while the bar size, duration
        // and regular-hours flag are fixed.
        return new DailyBarBackfillRequest
        {
            InstrumentKey = Base100AnchorBackfillRequest.NormalizeInstrumentKey(instrumentKey),
            Date = PreviousBusinessDate(today),
            EndTimestampUtc = nowUtc.ToUniversalTime(),
            Duration = TimeSpan.FromDays(21),
            BarSize = "1 day",
            WhatToShow = resolvedOptions.WhatToShow,
            UseRegularTradingHours = true,
            DateFormat = resolvedOptions.DateFormat,
            TimeZoneId = resolvedTimeZoneId,
            EnqueuedAtUtc = nowUtc.ToUniversalTime(),
        };
    }

    /// <summary>
    /// Date is not carried over; the historical request covers Duration, 21 days by default, ending
    /// at EndTimestampUtc.
    /// </summary>
    public HistoricalRealtimeBarBackfillRequest ToHistoricalRequest()
        => new()
        {
            InstrumentKey = Base100AnchorBackfillRequest.NormalizeInstrumentKey(InstrumentKey),
            EndTimestampUtc = EndTimestampUtc,
            Duration = Duration,
            BarSize = BarSize,
            WhatToShow = WhatToShow,
            UseRegularTradingHours = UseRegularTradingHours,
            DateFormat = DateFormat,
            TimeZoneId = TimeZoneId,
            Reason = "daily-bar-backfill",
        };

    public static string CreateRequestKey(string instrumentKey, DateOnly date)
        => $"{Base100AnchorBackfillRequest.NormalizeInstrumentKey(instrumentKey)}|DAILY-BAR|{date:yyyy-MM-dd}";

    /// <summary>
    /// Steps back at least one day and skips Saturdays and Sundays only. Monday gives the previous
    /// Friday, Sunday steps to Saturday and then to Friday, and Tuesday gives Monday.
    /// </summary>
    private static DateOnly PreviousBusinessDate(DateOnly date)
    {
        var cursor = date.AddDays(-1);
        while (cursor.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            cursor = cursor.AddDays(-1);
        }

        return cursor;
    }
}

public sealed class DailyBarBackfillQueue
{
    private readonly Base100AnchorBackfillOptions options;
    private readonly object sync = new();
    private readonly Queue<DailyBarBackfillRequest> pending = new();
    private readonly Dictionary<string, DailyBarBackfillRequest> pendingByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> activeKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<DateTimeOffset> dispatchedAtUtc = new();
    private readonly Dictionary<string, DateTimeOffset> lastDispatchByKey = new(StringComparer.OrdinalIgnoreCase);

    public DailyBarBackfillQueue(Base100AnchorBackfillOptions? options = null)
    {
        this.options = (options ?? Base100AnchorBackfillOptions.Default).Normalize();
    }

    public Base100AnchorBackfillOptions Options => options;

    public IReadOnlyList<DailyBarBackfillRequest> SnapshotPending()
    {
        lock (sync)
        {
            return pending.ToArray();
        }
    }

    public bool TryEnqueue(DailyBarBackfillRequest request)
    {
        lock (sync)
        {
            return TryEnqueueCore(request);
        }
    }

    /// <summary>
    /// Expects the caller to hold sync; unlike the Base100 queue, it has no completion-spacing
    /// check.
    /// </summary>
    private bool TryEnqueueCore(DailyBarBackfillRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InstrumentKey))
        {
            return false;
        }

        var normalizedRequest = request with
        {
            InstrumentKey = Base100AnchorBackfillRequest.NormalizeInstrumentKey(request.InstrumentKey),
        };
        // The comparers ignore case, so keys that differ only in letter case are duplicates.
        if (pendingByKey.ContainsKey(normalizedRequest.RequestKey) || activeKeys.Contains(normalizedRequest.RequestKey))
        {
            return false;
        }

        pending.Enqueue(normalizedRequest);
        pendingByKey.Add(normalizedRequest.RequestKey, normalizedRequest);
        return true;
    }

    public bool TryDequeueReady(
        DateTimeOffset nowUtc,
        out DailyBarBackfillRequest? request,
        out string waitReason)
    {
        lock (sync)
        {
            return TryDequeueReadyCore(nowUtc, out request, out waitReason);
        }
    }

    /// <summary>
    /// Same order of checks and same head-of-line rule as the Base100 queue: a head held back by
    /// identical-request spacing blocks every request behind it. A key enqueued again right after
    /// completion is accepted, but it waits here until IdenticalRequestSpacing has passed since its
    /// last dispatch.
    /// </summary>
    private bool TryDequeueReadyCore(
        DateTimeOffset nowUtc,
        out DailyBarBackfillRequest? request,
        out string waitReason)
    {
        nowUtc = nowUtc.ToUniversalTime();
        TrimDispatchWindow(nowUtc);
        request = null;
        waitReason = string.Empty;

        if (pending.Count == 0)
        {
            waitReason = "No daily bar backfill request is pending.";
            return false;
        }

        if (activeKeys.Count >= options.MaxConcurrentRequests)
        {
            waitReason = $"Daily bar backfill concurrency limit reached ({options.MaxConcurrentRequests}).";
            return false;
        }

        var candidate = pending.Peek();
        if (lastDispatchByKey.TryGetValue(candidate.RequestKey, out var lastDispatch) &&
            nowUtc - lastDispatch < options.IdenticalRequestSpacing)
        {
            waitReason = $"Identical daily bar backfill request must wait {options.IdenticalRequestSpacing.TotalSeconds:0} seconds.";
            return false;
        }

        if (dispatchedAtUtc.Count >= options.MaxRequestsPerWindow)
        {
            waitReason = $"Daily bar backfill pacing window is full ({options.MaxRequestsPerWindow} per {options.RequestWindow}).";
            return false;
        }

        request = pending.Dequeue();
        pendingByKey.Remove(request.RequestKey);
        activeKeys.Add(request.RequestKey);
        dispatchedAtUtc.Enqueue(nowUtc);
        lastDispatchByKey[request.RequestKey] = nowUtc;
        return true;
    }

    /// <summary>
    /// Only frees the concurrency slot; the dispatch time stays recorded, so identical-request
    /// spacing still applies to the next request with this key.
    /// </summary>
    public void MarkCompleted(DailyBarBackfillRequest request)
    {
        lock (sync)
        {
            if (!string.IsNullOrWhiteSpace(request.RequestKey))
            {
                activeKeys.Remove(request.RequestKey);
            }
        }
    }

    private void TrimDispatchWindow(DateTimeOffset nowUtc)
    {
        // Entries at least RequestWindow old are dropped from the front; times are enqueued in
        // call order, so the front is the oldest as long as callers pass non-decreasing times.
        while (dispatchedAtUtc.TryPeek(out var dispatchedUtc) && nowUtc - dispatchedUtc >= options.RequestWindow)
        {
            dispatchedAtUtc.Dequeue();
        }
    }
}
