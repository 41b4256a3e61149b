/*
 * Decides whether a daily bar's close can serve as the previous close for a session's daily
 * return. The bar needs a positive close and must fall on the session just before the given one.
 * It also has to be observed, match the quote's previous close, or have no observed-date list at
 * all.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class PreviousSessionCloseResolver
{
    public static bool CanUseForCurrentDailyReturn(
        InstrumentRuntimeState state, DailyBarSnapshot? bar, DateOnly session) =>
        bar is { Close: > 0 } &&
        IsPreviousSession(state.Instrument, bar.Date, session) &&
        (state.ObservedDailyDates is null || state.ObservedDailyDates.Contains(bar.Date) ||
         state.Quote?.PreviousClose == bar.Close);

    public static bool IsPreviousSession(
        ResolvedInstrument instrument, DateOnly reference, DateOnly session)
    {
        if (reference >= session || session.DayNumber - reference.DayNumber > 35)
            return false;
        var hours = string.IsNullOrWhiteSpace(instrument.TradingHours) ?
            instrument.LiquidHours : instrument.TradingHours;
        // Every day strictly between the bar and the session must be marked "yyyyMMdd:CLOSED". For
        // example, a Friday bar and a Monday session need Saturday and Sunday both marked.
        for (var day = reference.AddDays(1); day < session; day = day.AddDays(1))
        {
            if (!string.IsNullOrWhiteSpace(hours) &&
                hours.Contains($"{day:yyyyMMdd}:CLOSED", StringComparison.OrdinalIgnoreCase))
                continue;
            return false;
        }
        return true;
    }
}
