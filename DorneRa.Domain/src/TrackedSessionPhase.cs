namespace DorneRa.Domain;

/// <summary>
/// The coarse phase of an instrument's trading day as far as the feed can tell. A viewer may
/// present this as several TradeLocker Watchlist states, but operational calendars retain only
/// Open, AfterHours and Closed so existing recordings and presets remain meaningful.
/// </summary>
public enum TrackedSessionPhase
{
    /// <summary>
    /// PreMarket exists only here; operational calendars keep only Open, AfterHours and Closed.
    /// </summary>
    Unknown,
    Open,
    PreMarket,
    AfterHours,
    Closed,
}
