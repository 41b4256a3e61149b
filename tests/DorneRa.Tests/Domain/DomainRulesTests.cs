/*
 * Checks three domain rules directly, without a host: card packing and dropping in
 * WorkspaceCardLayout, session windows and states derived from an instrument's trading and liquid
 * hours, and the wrap of automatic broker client ids.
 */
using DorneRa.Domain;

namespace DorneRa.Tests.Domain;

public sealed class DomainRulesTests
{
    [Fact]
    public void Card_layout_packs_in_rows_and_a_drop_moves_a_card_to_a_new_row()
    {
        var cards = new[] { "A", "B", "C" }.Select(key => new CardFrame(key, 0, 0, 345, WorkspaceCardLayout.RowHeight, 0));
        // At width 800, two 345-wide cards fit in one row (690), but a third would need 1035. So A
        // and B share row 0, and C starts the second row at RowHeight.
        var layout = WorkspaceCardLayout.Pack(cards, 800);

        Assert.Equal(2, layout.RowCount);
        Assert.Equal(0, layout.Find("B")!.Y);
        Assert.Equal(WorkspaceCardLayout.RowHeight, layout.Find("C")!.Y);
        // IsFree, given the frame's own key to ignore, confirms that no packed frame overlaps
        // another.
        Assert.All(layout.Frames, frame => Assert.True(layout.IsFree(frame.X, frame.Y, frame.Width, frame.Height, frame.Key)));

        // A point ten units into the third row lies below every card. Dropping A there moves it
        // under B without adding or losing a card.
        var target = layout.DropTarget("A", 0, 2 * WorkspaceCardLayout.RowHeight + 10);
        var dropped = layout.Drop("A", target);
        Assert.True(dropped.Find("A")!.Y > dropped.Find("B")!.Y);
        Assert.Equal(3, dropped.Count);
    }

    [Fact]
    public void Session_windows_parse_overnight_and_closed_days_and_resolve_the_session_state()
    {
        var instrument = new ResolvedInstrument
        {
            TimeZoneId = "US/Central",
            TradingHours = "20261214:1700-20261215:1600;20261216:CLOSED",
            LiquidHours = "20261215:0830-20261215:1500;20261216:CLOSED",
        };
        var trading = MarketSessionResolver.GetTradingSessionWindows(instrument, new DateOnly(2026, 12, 14));
        var window = Assert.Single(trading);
        // The overnight session is a single window. US/Central is six hours behind UTC in winter,
        // so 1700 local opens at 23:00 UTC and 1600 the next day closes at 22:00 UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 23, 0, 0, TimeSpan.Zero), window.StartUtc);
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 22, 0, 0, TimeSpan.Zero), window.EndUtc);

        // 15:00 UTC is 09:00 Central, inside the liquid hours, so the state is Open. 02:00 UTC is
        // 20:00 Central the evening before: inside trading hours but outside liquid hours, so
        // AfterHours. The CLOSED day resolves to Closed.
        Assert.Equal(MarketSessionState.Open, MarketSessionResolver.Resolve(instrument, new DateTimeOffset(2026, 12, 15, 15, 0, 0, TimeSpan.Zero)));
        Assert.Equal(MarketSessionState.AfterHours, MarketSessionResolver.Resolve(instrument, new DateTimeOffset(2026, 12, 15, 2, 0, 0, TimeSpan.Zero)));
        Assert.Equal(MarketSessionState.Closed, MarketSessionResolver.Resolve(instrument, new DateTimeOffset(2026, 12, 16, 15, 0, 0, TimeSpan.Zero)));
        // An overnight instant belongs to the session that opened the evening before, so its
        // trading date is the day that session opened.
        Assert.Equal(new DateOnly(2026, 12, 14), MarketSessionResolver.ResolveTradingSessionDate(instrument, new DateTimeOffset(2026, 12, 15, 2, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void Automatic_client_ids_wrap_within_their_range()
    {
        // The asserts pin the automatic range to 1 through 100: 99 steps to 100, both 100 and 0
        // give 1, and 101 is not automatic.
        Assert.Equal(100, BrokerClientIds.Next(99));
        Assert.Equal(1, BrokerClientIds.Next(100));
        Assert.Equal(1, BrokerClientIds.Next(0));
        Assert.False(BrokerClientIds.IsAutomatic(101));
    }
}
