namespace DorneRa.Domain;

/// <summary>
/// The tradability of an instrument as far as market data can tell. Deliberately coarse: the
/// model distinguishes the state in which a broken feed is a finding about data from the state
/// in which it is expected, nothing more.
/// </summary>
public enum MarketSessionState
{
    /// <summary>
    /// Unknown is the default, so a feed with no session evidence is never treated as Open or
    /// Closed.
    /// </summary>
    Unknown,
    Open,
    AfterHours,
    Closed,
    /// <summary>No session on this exchange day; the day's data is final.</summary>
    Holiday,
}
