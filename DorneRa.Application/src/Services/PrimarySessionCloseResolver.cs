/*
 * Decides whether a daily close for a euro-denominated stock listed on SBF can be backed by the
 * last trades of its regular session. ClosingWindow derives the final five minutes of that
 * session. Confirm picks the latest eligible trade in such a window and records it as evidence
 * stamped with the as-of time. IsVerified later checks a stored bar against the same rules,
 * recomputing the window from the bar's date.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Confirms the final primary-exchange trade inside the closing window of the
/// regular cash session as evidence for a daily close.
/// </summary>
public static class PrimarySessionCloseResolver
{
    public const string EvidenceSource = "primary-closing-trades";

    public static bool Supports(ResolvedInstrument instrument)
        => instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase)
           && instrument.Currency.Equals("EUR", StringComparison.OrdinalIgnoreCase)
           && instrument.PrimaryExchange.Equals("SBF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The final five minutes of the last regular session window of the day.
    /// </summary>
    public static MarketSessionWindow? ClosingWindow(ResolvedInstrument instrument, DateOnly date)
    {
        if (!Supports(instrument)) return null;
        var regular = MarketSessionResolver.GetRegularSessionWindows(instrument, date).LastOrDefault();
        // No window, or a last regular window shorter than five minutes, yields null. Otherwise
        // only the start moves, so a session ending at 15:30 UTC gives 15:25 to 15:30, with the
        // window's other fields kept.
        return regular is { EndUtc: var end, StartUtc: var start } && end - start >= TimeSpan.FromMinutes(5)
            ? regular with { StartUtc = end.AddMinutes(-5) }
            : null;
    }

    public static bool IsVerified(DailyBarSnapshot? bar, ResolvedInstrument instrument, DateTimeOffset asOf)
    {
        // Every check must pass, so a bar without evidence, with a non-positive close or with no
        // trades counted is never verified.
        if (bar is not { Close: > 0m, CloseEvidence: { TradeCount: > 0 } evidence }) return false;
        if (!bar.InstrumentKey.Equals(instrument.StableKey, StringComparison.OrdinalIgnoreCase)) return false;
        if (evidence.Source != EvidenceSource
            || !evidence.Exchange.Equals(instrument.PrimaryExchange, StringComparison.OrdinalIgnoreCase)
            || evidence.Price != bar.Close) return false;
        // Evidence confirmed after the as-of instant, or before the trade it cites, is rejected.
        if (evidence.ConfirmedAtUtc > asOf || evidence.ConfirmedAtUtc < evidence.TradeTimestampUtc) return false;
        var window = ClosingWindow(instrument, bar.Date);
        // The window start is inclusive and its end exclusive, matching the filter in Confirm.
        return window is not null
               && evidence.TradeTimestampUtc >= window.StartUtc
               && evidence.TradeTimestampUtc < window.EndUtc;
    }

    public static DailyCloseEvidence? Confirm(
        ResolvedInstrument instrument,
        MarketSessionWindow window,
        IReadOnlyList<TradePrint> trades,
        DateTimeOffset asOf)
    {
        // Trades with no exchange are accepted, but any special condition excludes a trade, as
        // does a timestamp after the as-of instant.
        var eligible = trades.Where(TradePricePolicy.IsEligible).Where(t =>
            t.InstrumentKey.Equals(instrument.StableKey, StringComparison.OrdinalIgnoreCase)
            && t.TimestampUtc >= window.StartUtc && t.TimestampUtc < window.EndUtc && t.TimestampUtc <= asOf
            && t.Price > 0 && t.Size > 0
            && (string.IsNullOrWhiteSpace(t.Exchange)
                || t.Exchange.Equals(instrument.PrimaryExchange, StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrWhiteSpace(t.SpecialConditions)).ToArray();
        if (eligible.Length == 0) return null;
        var timestamp = eligible.Max(t => t.TimestampUtc);
        // All prints at the latest timestamp are kept, and TradeCount records how many there were.
        var final = eligible.Where(t => t.TimestampUtc == timestamp).ToArray();
        // An equal timestamp with a second price remains ambiguous and
        // deliberately cannot become a historical close.
        if (final.Select(t => t.Price).Distinct().Count() != 1) return null;
        return new DailyCloseEvidence
        {
            Source = EvidenceSource, Exchange = instrument.PrimaryExchange, Price = final[0].Price,
            TradeTimestampUtc = timestamp, ConfirmedAtUtc = asOf, TradeCount = final.Length
        };
    }
}
