namespace DorneRa.Domain;

public static class ObservedTradeCandles
{
    /// <summary>
    /// Buckets eligible trades into five-second candles by Unix second, ordered by bucket start; an
    /// empty input yields an empty list.
    /// </summary>
    public static IReadOnlyList<RealtimeBarSnapshot> FromHistorical(
        IEnumerable<TradePrint> trades, DateTimeOffset coveredFrom, DateTimeOffset coveredTo)
    {
        var eligible = trades.Where(TradePricePolicy.IsEligible)
            .Where(t => t.TimestampUtc >= coveredFrom && t.TimestampUtc < coveredTo
                && t.Size > 0m && t.Price > 0m);

        // Integer division floors to the bucket start: a trade at second 1003 falls in the bucket
        // starting at 1000.
        return eligible.GroupBy(t => t.TimestampUtc.ToUnixTimeSeconds() / 5 * 5)
            .OrderBy(g => g.Key)
            .Select(group =>
            {
                // Trades are re-sorted by time so Open and Close are the earliest and latest
                // prints in the bucket.
                var trades = group.OrderBy(t => t.TimestampUtc).ToArray();
                var volume = trades.Sum(t => t.Size);
                return new RealtimeBarSnapshot
                {
                    InstrumentKey = trades[0].InstrumentKey,
                    TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(group.Key),
                    Open = trades[0].Price,
                    High = trades.Max(t => t.Price),
                    Low = trades.Min(t => t.Price),
                    Close = trades[^1].Price,
                    Volume = volume <= long.MaxValue ? (long)volume : 0L,
                    Wap = trades.Sum(t => t.Price * t.Size) / volume,
                    TradeCount = trades.Length,
                    Source = MarketTradeSource.HistoricalTicks,
                    PricePolicyVersion = 3,
                    IsPartial = group.Key < coveredFrom.ToUnixTimeSeconds()
                        || group.Key + 5 > coveredTo.ToUnixTimeSeconds()
                };
            })
            .ToArray();
    }
}
