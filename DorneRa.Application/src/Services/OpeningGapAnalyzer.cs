using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Follows today's opening gap (open against the previous session close) through the observed
/// five-second bars of the regular session: open, partially filled, or filled once a bar trades
/// back to the previous close.
/// </summary>
public static class OpeningGapAnalyzer
{
    private static readonly TimeSpan BarLength = TimeSpan.FromSeconds(5);

    public static OpeningGapAnalysis Analyze(InstrumentRuntimeState state, DateTimeOffset nowUtc, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var instrument = state.Instrument;
        var date = MarketAnalysisService.MarketDate(instrument, nowUtc);
        var window = MarketSessionResolver.GetRegularSessionWindows(instrument, date)
            .Where(item => item.StartUtc <= nowUtc).OrderBy(item => item.StartUtc).FirstOrDefault();
        if (window is null)
            return new() { ScheduleDate = date, Detail = "No regular session has started on this market date." };
        // The reference is the directly preceding session; the quote's own previous close wins as
        // in the daily analysis.
        var previous = state.DailyBars.Where(bar => bar.Date < date && bar.TimestampUtc <= nowUtc &&
                bar.InstrumentKey.Equals(instrument.StableKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(bar => bar.Date).LastOrDefault();
        if (previous is not null && !PreviousSessionCloseResolver.CanUseForCurrentDailyReturn(state, previous, date))
            previous = null;
        var quote = state.Quote is { } q && q.TimestampUtc <= nowUtc &&
            MarketAnalysisService.MarketDate(instrument, q.TimestampUtc) == date ? q : null;
        var referenceClose = quote?.PreviousClose is > 0m ? quote.PreviousClose : previous?.Close;
        var open = quote is { Open: > 0m } && QuoteFreshness.OpenAt(quote) is { } openAt && openAt <= nowUtc &&
            MarketAnalysisService.MarketDate(instrument, openAt) == date ? quote.Open : null;
        var through = nowUtc < window.EndUtc ? nowUtc : window.EndUtc;
        // Only completed, eligible bars of the session count; a duplicate timestamp counts once.
        var bars = state.Bars.Where(bar => bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc + BarLength <= through &&
                TradePricePolicy.IsEligible(bar))
            .GroupBy(bar => bar.TimestampUtc).Select(group => group.First()).OrderBy(bar => bar.TimestampUtc).ToArray();
        var result = new OpeningGapAnalysis
        {
            ScheduleDate = date,
            SessionStartUtc = window.StartUtc,
            SessionEndUtc = window.EndUtc,
            ReferenceDate = previous is not null && previous.Close == referenceClose ? previous.Date : null,
            ReferenceClose = referenceClose,
            Open = open,
            ExpectedBars = through > window.StartUtc ? (int)((through - window.StartUtc).Ticks / BarLength.Ticks) : 0,
            ObservedBars = bars.Length,
            ObservedThroughUtc = bars.Length == 0 ? null : bars[^1].TimestampUtc + BarLength
        };
        if (referenceClose is not > 0m || open is not > 0m)
            return result with { Detail = "Previous close or today's open is unavailable." };
        var signed = open.Value - referenceClose.Value;
        if (signed == 0m)
            return result with { State = OpeningGapState.NoGap, SignedPoints = 0m, RemainingPoints = 0m, Detail = "Opened at the previous close." };
        // A gap up fills as prices trade down to the previous close, a gap down as they trade up
        // to it. Example: close 100, open 102 and a low of 101 give 1 point remaining, 50 percent.
        var up = signed > 0m;
        decimal? extreme = null;
        DateTimeOffset? firstFill = null;
        foreach (var bar in bars)
        {
            extreme = up ? Math.Min(extreme ?? bar.Low, bar.Low) : Math.Max(extreme ?? bar.High, bar.High);
            if (firstFill is null && (up ? bar.Low <= referenceClose : bar.High >= referenceClose))
                firstFill = bar.TimestampUtc;
        }
        var size = Math.Abs(signed);
        var moved = extreme is not { } value ? 0m : Math.Max(0m, up ? open.Value - value : value - open.Value);
        var filled = Math.Min(moved, size);
        var gapState = firstFill is not null ? OpeningGapState.Filled : filled > 0m ? OpeningGapState.PartiallyFilled : OpeningGapState.Open;
        return result with
        {
            State = gapState,
            SignedPoints = signed,
            RemainingPoints = size - filled,
            FilledPercent = filled / size * 100m,
            FirstObservedFillBarUtc = firstFill,
            Detail = gapState switch
            {
                OpeningGapState.Filled => "The gap was filled: a session bar traded back to the previous close.",
                OpeningGapState.PartiallyFilled => "The gap is partially filled by the observed session bars.",
                _ => "The gap is open: no observed session bar moved toward the previous close."
            }
        };
    }
}
