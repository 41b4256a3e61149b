namespace DorneRa.Domain;

public static class MarketBarQuality
{
    /// <summary>
    /// Ranks a bar from 0 to 4; a higher rank is better.
    /// </summary>
    public static int Priority(RealtimeBarSnapshot bar)
    {
        // Ineligible bars rank lowest at 0, below every displayable bar.
        if (!TradePricePolicy.IsEligible(bar))
            return 0;

        // priority 1 — present for display but incomplete (partial or with a
        // volume gap), and every realtime trade-volume bar.
        if (bar.IsPartial || bar.HasVolumeGap ||
            bar.Source == MarketTradeSource.RtTradeVolume)
            return 1;

        // priority 2 — complete bar without a named source.
        if (bar.Source == default)
            return 2;

        // priority 4 — complete tick-derived bar at price policy version 3 or later.
        if (bar.Source == MarketTradeSource.HistoricalTicks &&
            bar.PricePolicyVersion >= 3) return 4;

        // priority 3 — every other complete bar.
        return 3;
    }

    /// <summary>
    /// Complete means priority 2 or higher, so partial, volume-gap and realtime trade-volume bars
    /// never count.
    /// </summary>
    public static bool IsComplete(RealtimeBarSnapshot bar) => Priority(bar) >= 2;

    /// <summary>
    /// Ties replace, so a later bar of equal priority overwrites the earlier one at the same time;
    /// an ineligible incoming bar never replaces an eligible one.
    /// </summary>
    public static bool ShouldReplace(RealtimeBarSnapshot existing, RealtimeBarSnapshot incoming) =>
        Priority(incoming) >= Priority(existing);
}
