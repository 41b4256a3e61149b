/*
 * Holds the settings, request and status records for backfilling bar data around a Base100Anchor.
 * Options carry defaults and a Normalize step. Create applies the normalized options to one anchor
 * and computes the window end. Requests and statuses are keyed by a string built from the
 * upper-cased instrument key, the upper-cased anchor id and the market date, so the same anchor on
 * the same day always gives the same key. Each type is an immutable record, and changes are made
 * through with-copies.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed record Base100AnchorBackfillOptions
{
    public int MaxRequestsPerWindow { get; init; } = 60;
    public TimeSpan RequestWindow { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan IdenticalRequestSpacing { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan CompletedRequestSpacing { get; init; } = TimeSpan.FromMinutes(5);
    public int MaxConcurrentRequests { get; init; } = 1;
    public TimeSpan RequestDuration { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan AnchorEndOffset { get; init; } = TimeSpan.FromSeconds(5);
    public string BarSize { get; init; } = "5 secs";
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; }
    /// <summary>
    /// Passes through Normalize unchanged except when zero or negative, where it becomes 1, the
    /// same as its default.
    /// </summary>
    public int DateFormat { get; init; } = 1;

    /// <summary>
    /// Non-positive counts become 1, a non-positive window or duration returns to its default,
    /// negative spacings and offset clamp to zero, and WhatToShow is upper-cased.
    /// </summary>
    public Base100AnchorBackfillOptions Normalize() => this with
    {
        MaxRequestsPerWindow = Math.Max(1, MaxRequestsPerWindow),
        RequestWindow = RequestWindow <= TimeSpan.Zero ? TimeSpan.FromMinutes(10) : RequestWindow,
        IdenticalRequestSpacing = IdenticalRequestSpacing < TimeSpan.Zero ? TimeSpan.Zero : IdenticalRequestSpacing,
        CompletedRequestSpacing = CompletedRequestSpacing < TimeSpan.Zero ? TimeSpan.Zero : CompletedRequestSpacing,
        MaxConcurrentRequests = Math.Max(1, MaxConcurrentRequests),
        RequestDuration = RequestDuration <= TimeSpan.Zero ? TimeSpan.FromSeconds(60) : RequestDuration,
        AnchorEndOffset = AnchorEndOffset < TimeSpan.Zero ? TimeSpan.Zero : AnchorEndOffset,
        BarSize = string.IsNullOrWhiteSpace(BarSize) ? "5 secs" : BarSize.Trim(),
        WhatToShow = string.IsNullOrWhiteSpace(WhatToShow) ? "TRADES" : WhatToShow.Trim().ToUpperInvariant(),
        DateFormat = DateFormat <= 0 ? 1 : DateFormat
    };

    /// <summary>
    /// One shared instance with init-only properties. Create falls back to it when no options are
    /// given and normalizes it on each call.
    /// </summary>
    public static Base100AnchorBackfillOptions Default { get; } = new();
}

public sealed record Base100AnchorBackfillRequest
{
    public string InstrumentKey { get; init; } = string.Empty;
    public Base100Anchor Anchor { get; init; } = new();
    public DateOnly MarketDate { get; init; }
    public DateTimeOffset AnchorTimestampUtc { get; init; }
    public DateTimeOffset EndTimestampUtc { get; init; }
    /// <summary>
    /// Create always sets this from the normalized RequestDuration, so the default here only
    /// matters for requests built without Create.
    /// </summary>
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(60);
    public string BarSize { get; init; } = "5 secs";
    public string WhatToShow { get; init; } = "TRADES";
    public bool UseRegularTradingHours { get; init; }
    public int DateFormat { get; init; } = 1;
    public DateTimeOffset EnqueuedAtUtc { get; init; }

    /// <summary>
    /// Built from the current fields on each read, so it follows any with-copy; a null Anchor falls
    /// back to an empty id.
    /// </summary>
    public string RequestKey => CreateRequestKey(InstrumentKey, Anchor?.Id ?? string.Empty, MarketDate);

    public static Base100AnchorBackfillRequest Create(
        string instrumentKey,
        Base100Anchor anchor,
        DateOnly marketDate,
        DateTimeOffset anchorTimestampUtc,
        DateTimeOffset enqueuedAtUtc,
        Base100AnchorBackfillOptions? options = null)
    {
        // Options are normalized here, so a request never carries a non-positive duration, a blank
        // bar size or a zero date format.
        var normalized = (options ?? Base100AnchorBackfillOptions.Default).Normalize();
        // The end time is the anchor time plus the offset. With the default 5-second offset, an
        // anchor at 14:30:00 UTC ends at 14:30:05 UTC. Only EnqueuedAtUtc is converted to UTC; the
        // anchor timestamp keeps the offset it was given.
        return new()
        {
            InstrumentKey = NormalizeInstrumentKey(instrumentKey),
            Anchor = anchor,
            MarketDate = marketDate,
            AnchorTimestampUtc = anchorTimestampUtc,
            EndTimestampUtc = anchorTimestampUtc.Add(normalized.AnchorEndOffset),
            Duration = normalized.RequestDuration,
            BarSize = normalized.BarSize,
            WhatToShow = normalized.WhatToShow,
            UseRegularTradingHours = normalized.UseRegularTradingHours,
            DateFormat = normalized.DateFormat,
            EnqueuedAtUtc = enqueuedAtUtc.ToUniversalTime()
        };
    }

    /// <summary>
    /// Trims and upper-cases both text parts, so " spy " and "x1" give "SPY|X1|" followed by the
    /// date as yyyy-MM-dd. A null anchorId throws here, which is why RequestKey passes an empty
    /// string instead.
    /// </summary>
    public static string CreateRequestKey(string instrumentKey, string anchorId, DateOnly marketDate) =>
        $"{NormalizeInstrumentKey(instrumentKey)}|{anchorId.Trim().ToUpperInvariant()}|{marketDate:yyyy-MM-dd}";

    /// <summary>
    /// Case and surrounding whitespace never tell two instruments apart. A null key throws.
    /// </summary>
    public static string NormalizeInstrumentKey(string instrumentKey) => instrumentKey.Trim().ToUpperInvariant();
}

public sealed record Base100AnchorBackfillStatus
{
    /// <summary>
    /// Set independently of the other fields; nothing in this record checks that it matches
    /// InstrumentKey, AnchorId and MarketDate.
    /// </summary>
    public string RequestKey { get; init; } = string.Empty;
    public string InstrumentKey { get; init; } = string.Empty;
    public string AnchorId { get; init; } = string.Empty;
    public DateOnly MarketDate { get; init; }
    public Base100AnchorBackfillState State { get; init; }
    /// <summary>
    /// Defaults to the time the record is built, not when the state changed, unless set explicitly.
    /// </summary>
    public DateTimeOffset LastUpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}
