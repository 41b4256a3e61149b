/*
 * Turns historical trade prints into five-second candles: eligible trades inside the covered
 * window are grouped by five-second Unix bucket, and each bucket, ordered by time, becomes an OHLC
 * bar with volume, weighted average price and a partial-coverage flag.
 */
namespace DorneRa.Domain;

public static class ObservedTradeCandles
{
    public static IReadOnlyList<RealtimeBarSnapshot> FromHistorical(
        IEnumerable<TradePrint> trades, DateTimeOffset coveredFrom, DateTimeOffset coveredTo)
    {
        var eligible = trades.Where(TradePricePolicy.IsEligible)
            .Where(t => t.TimestampUtc >= coveredFrom && t.TimestampUtc < coveredTo
                && t.Size > 0m && t.Price > 0m);

        // Integer division snaps each trade to its bucket start, so seconds 1007 and 1009 both
        // fall under key 1005.
        return eligible.GroupBy(t => t.TimestampUtc.ToUnixTimeSeconds() / 5 * 5)
            .OrderBy(g => g.Key)
            .Select(group =>
            {
                // Sorting by time makes the first and last elements the open and close.
                var bucket = group.OrderBy(t => t.TimestampUtc).ToArray();
                var volume = bucket.Sum(t => t.Size);
                return new RealtimeBarSnapshot
                {
                    InstrumentKey = bucket[0].InstrumentKey,
                    TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(group.Key),
                    Open = bucket[0].Price,
                    High = bucket.Max(t => t.Price),
                    Low = bucket.Min(t => t.Price),
                    Close = bucket[^1].Price,
                    Volume = volume <= long.MaxValue ? (long)volume : 0L,
                    Wap = bucket.Sum(t => t.Price * t.Size) / volume,
                    TradeCount = bucket.Length,
                    Source = MarketTradeSource.HistoricalTicks,
                    PricePolicyVersion = TradePricePolicy.Version,
                    IsPartial = group.Key < coveredFrom.ToUnixTimeSeconds()
                        || group.Key + 5 > coveredTo.ToUnixTimeSeconds()
                };
            })
            .ToArray();
    }
}
