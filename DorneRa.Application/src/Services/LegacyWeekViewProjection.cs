/*
 * Builds a week table for one instrument and checks ledger evidence for liquidation orders. Build
 * picks up to six completed daily bars and turns the newest five into rows, each compared with the
 * session before it. It also derives a five-day percent change and, on weekdays only, may append a
 * live row taken from the current quote. The caller supplies nowUtc, so no clock is read, and the
 * bar filter and today checks reject stamps later than nowUtc. Orders matches each possibly
 * transmitted liquidation of a parent to exactly one ledger order and throws when any identity,
 * quantity, fill or execution field disagrees.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed record LegacyWeekViewDay(
    DateOnly Date,
    bool Today,
    decimal? Last,
    decimal? VariationPercent,
    long? Volume,
    decimal? Open,
    decimal? High,
    decimal? Low,
    decimal? TrendPercent);

public sealed record LegacyWeekViewSnapshot(
    string InstrumentKey,
    string DisplaySymbol,
    IReadOnlyList<LegacyWeekViewDay> Days,
    decimal? FiveDayPerformancePercent);

/// <summary>
/// Native reconstruction of Semana's observable table and five-day aggregate. It contains
/// no editable data, renderer and aggregate is computed from one snapshot.
/// </summary>
public static class LegacyWeekViewProjection
{
    /// <summary>
    /// Passed to QuoteFreshness.Last as the age limit for the live last price. An older last price
    /// leaves the live row's last, variation and trend empty.
    /// </summary>
    private static readonly TimeSpan MaximumLastAge = TimeSpan.FromSeconds(30);

    public static LegacyWeekViewSnapshot Build(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        var today = MarketAnalysisService.MarketDate(state.Instrument, nowUtc);

        // Complete-session bars are candidates only when their own timestamp is not future.
        // A row missing one of the legacy fields remains visible; missing values are null,
        // never zero. Volume sentinels are negative and therefore already normalized away.
        var historical = state.DailyBars
            .Where(bar => bar.Date < today && bar.TimestampUtc <= nowUtc)
            .GroupBy(bar => bar.Date)
            .Select(group => group.MaxBy(bar => bar.TimestampUtc)!) // empty groups are impossible
            .OrderBy(bar => bar.Date)
            .TakeLast(6)
            .ToArray();
        // The sixth, oldest bar is not shown. It supplies the previous close for the first row and
        // the base of the five-day figure.
        var fiveDayRows = historical.TakeLast(5).ToArray();
        var days = new List<LegacyWeekViewDay>(6);
        foreach (var bar in fiveDayRows)
        {
            // The oldest shown row gets no previous bar when only five bars exist, so its
            // variation is null.
            var previous = historical.LastOrDefault(item => item.Date < bar.Date);
            days.Add(new LegacyWeekViewDay(
                bar.Date,
                false,
                Positive(bar.Close),
                Percent(Positive(bar.Close), Positive(previous?.Close)),
                bar.Volume >= 0 ? bar.Volume : null,
                Positive(bar.Open),
                Positive(bar.High),
                Positive(bar.Low),
                Percent(Positive(bar.Close), Positive(bar.Open))));
        }

        // Needs all six bars. For example, a newest close of 110 against an oldest close of 100
        // gives 10, measured across five session changes.
        decimal? fiveDay = fiveDayRows.Length != 5 || historical.Length < 6
            ? null
            : Percent(Positive(fiveDayRows[^1].Close), Positive(historical[0].Close));

        // A market date on Saturday or Sunday never gets a live row.
        switch (today.DayOfWeek)
        {
            case DayOfWeek.Saturday:
            case DayOfWeek.Sunday:
                break;
            default:
                // Legacy appends the live row only after downloading/subscribing on a
                // current weekday. Use the same quote-driven current session; observed
                // prices/volume need not already have entered DailyBars.
                if (!state.IsSubscribed || state.IsStale || state.Quote is not { } quote ||
                    (quote.FeedState ?? state.QuoteStatus.State) != InstrumentFeedStateKind.Live ||
                    !QuoteFreshness.Fresh(quote.TimestampUtc, nowUtc, TimeSpan.FromDays(1)) ||
                    MarketAnalysisService.MarketDate(state.Instrument, quote.TimestampUtc) != today)
                    break;

                // A last price is used only when it is positive, within MaximumLastAge and stamped
                // on today's market date.
                var last = quote.Last > 0 &&
                    QuoteFreshness.Last(quote, nowUtc, MaximumLastAge) &&
                    IsTodayStamp(QuoteFreshness.LastAt(quote))
                    ? quote.Last
                    : (decimal?)null;
                // The quote's own previous close takes priority. The newest historical close is
                // used only when the resolver accepts it for today's return.
                var previousClose = Positive(quote.PreviousClose)
                    ?? (PreviousSessionCloseResolver.CanUseForCurrentDailyReturn(state, historical.LastOrDefault(), today)
                        ? Positive(historical[^1].Close)
                        : null);
                // Volume comes from ObservedPriceVolume, so it need not appear in DailyBars yet.
                // The trend value is shown only when a last price exists.
                days.Add(new LegacyWeekViewDay(
                    today,
                    true,
                    last,
                    Percent(last, previousClose),
                    ObservedPriceVolume.Resolve(state, nowUtc),
                    IsTodayStamp(QuoteFreshness.OpenAt(quote)) ? Positive(quote.Open) : null,
                    IsTodayStamp(QuoteFreshness.SessionHighAt(quote)) ? Positive(quote.SessionHigh) : null,
                    IsTodayStamp(QuoteFreshness.SessionLowAt(quote)) ? Positive(quote.SessionLow) : null,
                    last is null ? null : state.Indicators.MainTrend));
                break;
        }

        return new LegacyWeekViewSnapshot(
            state.Instrument.StableKey,
            state.Instrument.DisplaySymbol,
            days,
            fiveDay);

        // Rejects null, default and future stamps, as well as stamps whose market date differs
        // from today's.
        bool IsTodayStamp(DateTimeOffset? at) => at is { } stamp &&
            stamp != default &&
            stamp <= nowUtc &&
            MarketAnalysisService.MarketDate(state.Instrument, stamp) == today;
    }

    /// <summary>
    /// Maps null, zero and negative values to null, so a missing price is never shown as zero.
    /// </summary>
    private static decimal? Positive(decimal? value) =>
        value is > 0 ? value : null;

    /// <summary>
    /// Gives the change of value over basis in percent, for example 105 over 100 gives 5. Returns
    /// null when either side is missing or the basis is not positive.
    /// </summary>
    private static decimal? Percent(decimal? value, decimal? basis) =>
        value is not null && basis is > 0
            ? ((value.Value / basis.Value) - 1m) * 100m
            : null;
}

public static class LiquidationEvidence
{
    /// <summary>
    /// Covers only liquidations of this parent that may have transmitted. Results follow the
    /// ledger's liquidation order.
    /// </summary>
    public static IReadOnlyList<ObservedOrder> Orders(OrderIntent parent, TradingLedgerSnapshot ledger)
    {
        var result = new List<ObservedOrder>();
        foreach (var intent in ledger.Liquidations.Where(item =>
                     item.Plan.Parent.Id == parent.Id && item.MayHaveTransmitted))
        {
            var matches = ledger.Orders.Where(item =>
                item.Order.OrderReference == intent.Id ||
                (item.Order.ClientId == intent.Plan.Connection.ClientId &&
                 item.Order.OrderId == intent.Plan.Reservation.FirstOrderId)).ToArray();
            // Both zero and several matches throw, because a claimed liquidation cannot be
            // dismissed or guessed.
            if (matches.Length != 1)
                throw new InvalidOperationException("A previously claimed liquidation is absent or ambiguous; absence never proves non-transmission.");

            var order = matches[0].Order;
            var status = matches[0].LastStatus;
            var draft = parent.Plan.Draft;
            // The liquidation side is always opposite to the parent draft's direction.
            var expectedSide = draft.Direction == OrderDirection.Buy ? "SELL" : "BUY";
            // Reference, order id and client id must all match, even though one of them was enough
            // to find the order. The order must be a top-level market order with a positive
            // permanent id. Its filled count must lie between zero and the quantity and equal the
            // execution quantity.
            if (order.OrderReference != intent.Id ||
                order.OrderId != intent.Plan.Reservation.FirstOrderId ||
                order.ClientId != intent.Plan.Connection.ClientId ||
                order.Account != draft.Account ||
                order.Instrument.ConId != draft.Instrument.ConId ||
                order.PermanentId <= 0 ||
                order.ParentId != 0 ||
                order.Side != expectedSide ||
                order.OrderType != "MKT" ||
                order.Quantity != intent.Plan.Quantity ||
                status is null ||
                status.OrderId != order.OrderId ||
                status.PermanentId != order.PermanentId ||
                status.ClientId != order.ClientId ||
                status.ParentId != 0 ||
                status.Filled is null or < 0 ||
                status.Filled > order.Quantity || status.Filled != matches[0].ExecutionQuantity)
                throw new InvalidOperationException("Liquidation identity, requested quantity, cumulative fills or effective executions disagree.");
            // A Filled status is accepted only when the whole requested quantity is filled.
            if (OrderLiquidationContract.Status(matches[0]) == "Filled" && status.Filled != order.Quantity)
                throw new InvalidOperationException("Liquidation identity, requested quantity, cumulative fills or effective executions disagree.");
            // Skips superseded executions. BOT and SLD become BUY and SELL before the side is
            // compared, and an empty order reference is allowed.
            foreach (var execution in ledger.Executions.Where(item =>
                         !item.Superseded && (item.Execution.PermanentId == order.PermanentId ||
                                              item.Execution.OrderReference == intent.Id)).Select(item => item.Execution))
            {
                if (execution.PermanentId != order.PermanentId ||
                    execution.Account != draft.Account ||
                    execution.Instrument.ConId != draft.Instrument.ConId ||
                    (execution.Side == "BOT" ? "BUY" : execution.Side == "SLD" ? "SELL" : execution.Side) != order.Side ||
                    (!string.IsNullOrEmpty(execution.OrderReference) && execution.OrderReference != intent.Id))
                    throw new InvalidOperationException("Liquidation execution has conflicting permanent identity, account, contract or side.");
            }
            // Adds the whole ledger entry, so callers see its status and executions as well as the
            // order.
            result.Add(matches[0]);
        }
        return result;
    }
}
