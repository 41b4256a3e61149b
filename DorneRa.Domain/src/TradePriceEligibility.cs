namespace DorneRa.Domain;

/// <summary>
/// Open/high/low/close admission of one trade observation by the published regular-session
/// calendar. "Anomaly" names a printed print the calendar rejects from the OHLC facts; the
/// descriptive <see cref="MarketTradePrint"/> stays immutable.
/// </summary>
public enum TradePriceEligibility
{
    /// <summary>No calendar decided yet: the observing producer applies a local guard, then
    /// <see cref="TradePriceEligibilityClassifier"/> admits non-regular events to descriptive
    /// history only and elects a price anomaly for the first one to move the OHLC and session
    /// extremes decisively, before two confirmations exist. The planned successor decides from a
    /// composite-reference window kept below the platform boundary. Eligible prints never take
    /// this emergency path.</summary>
    Unknown,

    /// <summary>Published session, exchange-eligible summary condition where stated, and a
    /// price within the five-point movement of the last admitted session print, or at least
    /// two confirmations.</summary>
    Eligible,

    /// <summary>Outside a published regular session, an ineligible summary condition, a price
    /// the calendar refused as an anomaly, or a price whose eligibility the platform never
    /// reported (Questrade's feed). Kept in <see cref="TradePriceHistory"/> as an anomaly;
    /// admits nothing.</summary>
    Excluded
}
