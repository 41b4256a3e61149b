/*
 * Classifies trade prints and realtime bars by whether their price may be used, and gives a French
 * reason string for a print. Eligibility runs its checks in order: unsupported schema versions,
 * then the NPFT flag, then unreported prints, then the RT trade volume observation kind, then the
 * source. IsEligible for prints also rejects supplemental observations. Reason follows a similar
 * order to choose its message.
 */
namespace DorneRa.Domain;

public static class TradePricePolicy
{
    /// <summary>
    /// Bars stamped with a policy version above this are never eligible unless synthetic.
    /// </summary>
    public const int Version = 3;

    public static TradePriceEligibility Eligibility(TradePrint trade)
    {
        // Any schema newer than 1 on the print or its evidence yields Unknown before flags are
        // read, so unrecognized evidence can neither exclude nor admit a print.
        if (trade.SchemaVersion > 1 || trade.QualificationEvidence?.SchemaVersion > 1)
            return TradePriceEligibility.Unknown;
        if (trade.QualificationEvidence is { SchemaVersion: 1 } evidence &&
            evidence.Flags.Contains("NPFT", StringComparer.OrdinalIgnoreCase))
            return TradePriceEligibility.Excluded;
        // Unreported prints are excluded unless they come from historical ticks, and historical
        // ones then also need a positive price and size.
        if (trade.Unreported == true && trade.Source != MarketTradeSource.HistoricalTicks)
            return TradePriceEligibility.Excluded;
        if (trade.Unreported == true && (trade.Price <= 0 || trade.Size <= 0))
            return TradePriceEligibility.Unknown;
        // RT trade volume counts only for incremental observations, so snapshot and unknown kinds
        // fall to Unknown.
        if (trade.Source == MarketTradeSource.RtTradeVolume &&
            trade.RtVolumeObservation != RtVolumeObservationKind.Incremental)
            return TradePriceEligibility.Unknown;
        return trade.Source
            is MarketTradeSource.HistoricalTicks or MarketTradeSource.Last or
               MarketTradeSource.RtTradeVolume
            ? TradePriceEligibility.Eligible
            : TradePriceEligibility.Unknown;
    }

    public static bool IsEligible(TradePrint trade) =>
        trade.IsSupplementalObservation != true &&
        Eligibility(trade) == TradePriceEligibility.Eligible;

    public static bool IsEligible(RealtimeBarSnapshot bar)
    {
        // Synthetic bars pass whatever their recorded version.
        if (bar.Source == MarketTradeSource.Synthetic) return true;
        if (bar.PricePolicyVersion is >= 1 and <= Version &&
            bar.Source is MarketTradeSource.HistoricalTicks or MarketTradeSource.Last)
            return true;
        // Legacy v1 bars do not record whether RT77 generated their
        // synchronizing volume. V2 bars have an explicit evidence ancestor.
        return bar.PricePolicyVersion >= 2 && bar.PricePolicyVersion <= Version &&
            bar.Source == MarketTradeSource.RtTradeVolume;
    }

    public static string Reason(TradePrint trade) =>
        trade.SchemaVersion > 1 || trade.QualificationEvidence?.SchemaVersion > 1
            ? "Version de qualification non prise en charge"
            : trade.QualificationEvidence is not null &&
              trade.QualificationEvidence.Flags.Contains("NPFT", StringComparer.OrdinalIgnoreCase)
            ? "Publication déclarée non formatrice du prix (NPFT)"
            : trade.Unreported == true && trade.Source != MarketTradeSource.HistoricalTicks
            ? "Exclue du flux Last par IB (Unreported)"
            : trade.Source == MarketTradeSource.RtTradeVolume &&
              trade.RtVolumeObservation == RtVolumeObservationKind.Snapshot
            ? "Instantané RT77 : aucun nouvel échange confirmé"
            : trade.Source == MarketTradeSource.RtTradeVolume &&
              trade.RtVolumeObservation == RtVolumeObservationKind.Unknown
            ? "Ancienne observation RT77 : continuité du flux non établie"
            : !IsEligible(trade)
            ? trade.Source == MarketTradeSource.RtVolume
                ? "Nature inconnue : IB ne fournit pas les conditions dans RTVolume"
                : "Admissibilité du prix non établie pour cette observation"
            : "Admise dans le flux de cours par IB";

    /// <summary>
    /// Uses the qualified id, then the observation id, and falls back to an empty string when both
    /// are null.
    /// </summary>
    public static string OriginalIdentity(TradePrint trade) =>
        trade.QualifiedObservationId ?? trade.ObservationId ?? "";
}
