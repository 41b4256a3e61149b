/*
 * Decides whether quote data is recent enough to use, and every check reduces to Fresh. When a
 * QuoteTick carries per-component timestamps, those are aged. When it carries none, the tick's own
 * TimestampUtc stands in. The *At accessors choose which stamp to age for each field.
 */
namespace DorneRa.Domain;

/// <summary>
/// Shared component ages used by every quote consumer. Bid, ask, last, size, halt,
/// volume, and the three session references are independent required inputs.
/// </summary>
public static class QuoteFreshness
{
    public static readonly TimeSpan BarHeartbeatAge = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Only element 0 is aged, so bars must come newest first; an empty list is never fresh.
    /// </summary>
    public static bool BarHeartbeat(
        IReadOnlyList<RealtimeBarSnapshot> newestFirst,
        DateTimeOffset now)
        => newestFirst.Count > 0 &&
           Fresh(newestFirst[0].TimestampUtc, now, BarHeartbeatAge);

    /// <summary>
    /// TimestampUtc is always aged. With component stamps, bid and ask must also be fresh, and so
    /// must both sizes unless requireSizes is false.
    /// </summary>
    public static bool Book(
        QuoteTick quote,
        DateTimeOffset now,
        TimeSpan maximumAge,
        bool requireSizes = true)
        => Fresh(quote.TimestampUtc, now, maximumAge) &&
           (quote.Components is not { } c ||
            Fresh(c.Bid, now, maximumAge) &&
            Fresh(c.Ask, now, maximumAge) &&
            (!requireSizes ||
             Fresh(c.BidSize, now, maximumAge) &&
             Fresh(c.AskSize, now, maximumAge)));

    public static IReadOnlyList<string> MissingBookComponents(
        QuoteTick quote,
        DateTimeOffset now,
        TimeSpan maximumAge)
    {
        var c = quote.Components;
        // TimestampUtc is not checked here, so an empty result does not imply Book is true.
        if (c is null) return [];
        return new (string Name, DateTimeOffset? At)[]
        {
            ("bid", c.Bid),
            ("ask", c.Ask),
            ("bid size", c.BidSize),
            ("ask size", c.AskSize)
        }.Where(item => !Fresh(item.At, now, maximumAge))
         .Select(item => item.Name)
         .ToArray();
    }

    public static bool Last(
        QuoteTick quote,
        DateTimeOffset now,
        TimeSpan maximumAge)
        => Fresh(quote.TimestampUtc, now, maximumAge) &&
           Fresh(LastAt(quote), now, maximumAge);

    /// <summary>
    /// True when the quote carries any broker market value (a price, a session reference or a
    /// volume), as opposed to a tick that only reports a feed state.
    /// </summary>
    public static bool HasMarketObservation(QuoteTick quote)
        => quote.Last > 0m || quote.Bid > 0m || quote.Ask > 0m || quote.Open > 0m ||
           quote.SessionHigh > 0m || quote.SessionLow > 0m || quote.Volume > 0;

    /// <summary>
    /// With components present, a null Last stays null and fails Fresh, whereas OpenAt and the
    /// session accessors fall back to TimestampUtc.
    /// </summary>
    public static DateTimeOffset? LastAt(QuoteTick quote)
        => quote.Components is null ? quote.TimestampUtc : quote.Components.Last;

    public static DateTimeOffset? VolumeAt(QuoteTick quote)
        => quote.Components is null ? quote.TimestampUtc : quote.Components.Volume;

    public static DateTimeOffset? OpenAt(QuoteTick quote)
        => quote.Components?.Open ?? quote.TimestampUtc;

    public static DateTimeOffset? SessionHighAt(QuoteTick quote)
        => quote.Components?.SessionHigh ?? quote.TimestampUtc;

    public static DateTimeOffset? SessionLowAt(QuoteTick quote)
        => quote.Components?.SessionLow ?? quote.TimestampUtc;

    /// <summary>
    /// A non-positive maximumAge, a null or default stamp, or a stamp after now fails. For example,
    /// now 10:00:20 and stamp 10:00:05 give an age of 15s, which is fresh under BarHeartbeatAge.
    /// </summary>
    public static bool Fresh(
        DateTimeOffset? timestamp,
        DateTimeOffset now,
        TimeSpan maximumAge)
        => maximumAge > TimeSpan.Zero &&
           timestamp is { } value &&
           value != default &&
           value <= now &&
           now - value <= maximumAge;
}
