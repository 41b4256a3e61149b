using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The book, spread and tape triggers of one instrument at one instant. The default value is the
/// baseline: every flag false and every revision zero.
/// </summary>
public readonly record struct MarketTriggerActivity(
    bool BookEvent,
    bool BookAlert,
    bool SpreadAlert,
    long TapeEventRevision,
    bool TapeEventFresh,
    long TapeAlertRevision,
    bool TapeAlertFresh,
    decimal? BidSize,
    decimal? AskSize);

/// <summary>
/// Reads the trigger flags that the runtime indicators computed, trusting them only while the
/// market data they rest on is current.
/// </summary>
public static class MarketTriggerObservation
{
    private static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(30);

    public static MarketTriggerActivity Read(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        var indicators = state.Indicators;
        var quote = state.Quote;
        // Book and spread flags count only from a subscribed, live quote no older than thirty
        // seconds, so a frozen book never raises a trigger.
        var bookLive = state.IsSubscribed && !state.IsStale && quote is not null &&
            (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live &&
            QuoteFreshness.Fresh(quote.TimestampUtc, nowUtc, MaximumAge);
        // Tape flags need the newest five-second bar to be just as recent.
        var tapeLive = state.IsSubscribed && !state.IsStale &&
            state.Bars.Count > 0 && QuoteFreshness.Fresh(state.Bars[0].TimestampUtc, nowUtc, MaximumAge);
        return new(
            bookLive && indicators.BookBlockEventActive,
            bookLive && indicators.BookBlockAlertActive,
            bookLive && indicators.SpreadAlertActive,
            indicators.TapeEventRevision,
            tapeLive && indicators.TapeEventActive,
            indicators.TapeAlertRevision,
            tapeLive && indicators.TapeAlertActive,
            bookLive ? quote!.BidSize : null,
            bookLive ? quote!.AskSize : null);
    }
}
