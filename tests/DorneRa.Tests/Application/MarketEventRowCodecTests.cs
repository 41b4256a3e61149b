/*
 * Checks MarketEventRowCodec, which turns a ReplayEvent into a JSON row and reads it back. The row
 * holds separate columns such as family and instrumentKey, plus a rest string for the remaining
 * fields. The theory round-trips one event of each market kind through ToRow, the WireOptions line
 * form and FromLine. The fact checks the inputs the codec refuses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DorneRa.Application.MarketEvents;
using DorneRa.Domain;

namespace DorneRa.Tests.Application;

public sealed class MarketEventRowCodecTests
{
    private static readonly DateTimeOffset At = new(2026, 3, 4, 9, 0, 55, TimeSpan.Zero);

    /// <summary>
    /// Each case pairs an event with its expected family and provenance. Only the quote carries an
    /// Ingress, and only it is expected as IB_LIVE.
    /// </summary>
    public static TheoryData<ReplayEvent, string, string> Events => new()
    {
        { new ReplayEvent { Sequence = 7, Kind = ReplayEventKind.Quote, InstrumentKey = "IB:123", AvailableAtUtc = At.AddMilliseconds(3),
            Ingress = new("ib", 9, At.AddMilliseconds(2)),
            Quote = new QuoteTick { InstrumentKey = "IB:123", TimestampUtc = At, Bid = 100.25m, Ask = 100.5m, Last = 100.5m, Volume = 1200, PreviousClose = 99m } },
          "QUOTE", "IB_LIVE" },
        { new ReplayEvent { Sequence = 8, Kind = ReplayEventKind.RealtimeBar, InstrumentKey = "IB:123", AvailableAtUtc = At,
            Bar = new RealtimeBarSnapshot { InstrumentKey = "IB:123", TimestampUtc = At, Open = 1, High = 2.5m, Low = 0.5m, Close = 2, Volume = 10, TradeCount = 4 } },
          "REALTIME_BAR", "IB_HISTORICAL" },
        { new ReplayEvent { Sequence = 9, Kind = ReplayEventKind.DailyBar, InstrumentKey = "IB:123", AvailableAtUtc = At, IsContext = true,
            DailyBar = new DailyBarSnapshot { InstrumentKey = "IB:123", Date = new DateOnly(2026, 3, 3), TimestampUtc = At.AddDays(-1), Open = 1, High = 2, Low = 1, Close = 1.5m, Volume = 99 } },
          "DAILY_BAR", "IB_HISTORICAL" },
        { new ReplayEvent { Sequence = 10, Kind = ReplayEventKind.TradePrint, InstrumentKey = "IB:123", AvailableAtUtc = At,
            Trade = new TradePrint { InstrumentKey = "IB:123", TimestampUtc = At, Price = 100.5m, Size = 2, Exchange = "ISLAND", Source = MarketTradeSource.Last } },
          "TRADE", "IB_HISTORICAL" },
    };

    [Theory]
    [MemberData(nameof(Events))]
    public void A_market_event_survives_a_row_round_trip_with_its_values_in_columns(ReplayEvent item, string family, string provenance)
    {
        Assert.Equal(provenance, MarketEventRowCodec.Provenance(item));
        var row = MarketEventRowCodec.ToRow(item, item.Sequence, 123, provenance);
        Assert.Equal(family, row["family"]!.GetValue<string>());
        Assert.Equal("IB:123", row["instrumentKey"]!.GetValue<string>());
        // A value moved to a column is stored once, so the rest no longer holds it.
        Assert.False(JsonNode.Parse(row["rest"]!.GetValue<string>())!.AsObject().ContainsKey("InstrumentKey"));

        var line = row.ToJsonString(MarketEventRowCodec.WireOptions);
        // Both sides are compared as default JSON text, so every serialized property, nested
        // values included, must survive the row form.
        Assert.Equal(JsonSerializer.Serialize(item), JsonSerializer.Serialize(MarketEventRowCodec.FromLine(line)));
    }

    [Fact]
    public void Rows_are_refused_for_unknown_provenances_non_market_kinds_and_a_family_that_contradicts_the_event()
    {
        var quote = new ReplayEvent { Kind = ReplayEventKind.Quote, InstrumentKey = "IB:1", AvailableAtUtc = At, Quote = new QuoteTick { InstrumentKey = "IB:1", TimestampUtc = At } };
        // An unknown provenance is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => MarketEventRowCodec.ToRow(quote, 1, 1, "SOMEWHERE"));
        Assert.False(MarketEventRowCodec.IsMarketFamily(ReplayEventKind.Instrument));
        // A Portfolio event is not a market family and is refused as invalid data.
        Assert.Throws<InvalidDataException>(() => MarketEventRowCodec.ToRow(quote with { Kind = ReplayEventKind.Portfolio }, 1, 1, "IB_LIVE"));

        var row = MarketEventRowCodec.ToRow(quote, 1, 1, "IB_LIVE");
        // Relabelling a quote row as TRADE makes the family contradict the stored event, which
        // FromRow rejects.
        row["family"] = "TRADE";
        Assert.Throws<InvalidDataException>(() => MarketEventRowCodec.FromRow(row));
    }
}
