/*
 * Drives TradingLedger and PortfolioProjection with hand-built events and checks their readiness
 * rules, execution corrections and flat-position handling. Trading events come from
 * OrderFixture.Trading, which stamps generation "t1", and tests switch generation with `with`. The
 * portfolio test starts from the fixture's replayed context, so its position, quotes and Now clock
 * come from there.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;
using static DorneRa.Tests.Orders.OrderFixture;

namespace DorneRa.Tests.Orders;

public sealed class LedgerAndPortfolioTests
{
    [Fact]
    public void Ledger_is_ready_only_after_all_three_end_markers_and_an_invalidation_is_not_undone_by_a_late_marker()
    {
        // The three end markers arrive in a different order from the fixture's, and the state must
        // stay Loading until the last one, CompletedOrdersComplete, lands.
        var ledger = new TradingLedger();
        ledger.Apply(Trading(TradingEventKind.SnapshotStarted, Started));
        ledger.Apply(Trading(TradingEventKind.ExecutionsComplete, Started));
        ledger.Apply(Trading(TradingEventKind.OpenOrdersComplete, Started));
        Assert.Equal(TradingLedgerState.Loading, ledger.Snapshot().State);
        ledger.Apply(Trading(TradingEventKind.CompletedOrdersComplete, Started));
        Assert.Equal(TradingLedgerState.Ready, ledger.Snapshot().State);

        // A new generation t2 starts and is then invalidated; the end markers that follow in the
        // same generation must leave the ledger Stale with the invalidation message kept.
        ledger.Apply(Trading(TradingEventKind.SnapshotStarted, Now) with { Generation = "t2" });
        ledger.Apply(Trading(TradingEventKind.Invalidated, Now) with { Generation = "t2", Message = "Connection lost." });
        ledger.Apply(Trading(TradingEventKind.OpenOrdersComplete, Now) with { Generation = "t2" });
        ledger.Apply(Trading(TradingEventKind.CompletedOrdersComplete, Now) with { Generation = "t2" });
        ledger.Apply(Trading(TradingEventKind.ExecutionsComplete, Now) with { Generation = "t2" });
        var snapshot = ledger.Snapshot();
        Assert.Equal(TradingLedgerState.Stale, snapshot.State);
        Assert.Equal("Connection lost.", snapshot.Message);
    }

    [Fact]
    public void A_corrected_execution_supersedes_its_earlier_revision_and_a_conflicting_repeat_is_refused()
    {
        var ledger = new TradingLedger();
        // The test expects E1.02 to supersede E1.01 on the same order, with both kept in the
        // snapshot and only the older one flagged.
        BrokerExecution Execution(string id, decimal quantity) => new()
        {
            ExecutionId = id, Account = Account, Instrument = Air, Side = "BOT", Quantity = quantity, Price = 50m,
            PermanentId = 9100, OrderId = 100, ClientId = 1
        };
        ledger.Apply(Trading(TradingEventKind.SnapshotStarted, Started));
        ledger.Apply(Trading(TradingEventKind.OpenOrder, Started) with
        {
            Order = new BrokerOrder(100, 1, 9100, 0, Account, Air, "BUY", "LMT", "DAY", 10, 50m, null, null, "", "IBO-air", "Submitted")
        });
        ledger.Apply(Trading(TradingEventKind.Execution, Started) with { Execution = Execution("E1.01", 4) });
        ledger.Apply(Trading(TradingEventKind.Execution, Started) with { Execution = Execution("E1.02", 6) });

        var snapshot = ledger.Snapshot();
        Assert.True(Assert.Single(snapshot.Executions, item => item.Execution.ExecutionId == "E1.01").Superseded);
        Assert.False(Assert.Single(snapshot.Executions, item => item.Execution.ExecutionId == "E1.02").Superseded);
        // Only the live revision counts toward the order, so the fill quantity is 6, not 4 + 6 =
        // 10.
        Assert.Equal(6m, Assert.Single(snapshot.Orders).ExecutionQuantity);
        // Re-sending E1.02 with quantity 7 conflicts with the stored 6 and must throw rather than
        // overwrite it.
        Assert.Throws<InvalidDataException>(() =>
            ledger.Apply(Trading(TradingEventKind.Execution, Started) with { Execution = Execution("E1.02", 7) }));
    }

    [Fact]
    public void Portfolio_is_ready_once_values_and_positions_complete_and_a_flat_position_is_removed_and_witnessed()
    {
        var context = Context(Bracket());
        var portfolio = context.Portfolio;
        Assert.Equal(PortfolioState.Ready, portfolio.State);
        Assert.Equal(10m, Assert.Single(portfolio.Positions).Quantity);

        // 10 shares at the 50.5 last price give 505; against the average cost of 50 (500) that is
        // 5 unrealized.
        var estimate = PortfolioProjection.Estimate(portfolio.Positions[0], context.Market, Now);
        Assert.Equal(505m, estimate.MarketValue);
        Assert.Equal(5m, estimate.UnrealizedPnl);
        // The quote is stamped one second before Now; a minute later the estimate must give no
        // market value.
        Assert.Null(PortfolioProjection.Estimate(portfolio.Positions[0], context.Market, Now.AddMinutes(1)).MarketValue);

        PortfolioEvent Event(PortfolioEventKind kind, string generation = "p1") => new()
        {
            Kind = kind, Account = Account, Connection = Connection.Key, Generation = generation, ReceivedAtUtc = Now
        };
        // A zero quantity removes the position and records when flatness was seen, keyed by the
        // instrument's ConId.
        var flat = PortfolioProjection.Apply(portfolio, Event(PortfolioEventKind.Position) with
        {
            Position = new AccountPosition { Instrument = Air, Quantity = 0 }
        });
        Assert.Empty(flat.Positions);
        Assert.Equal(Now, flat.FlatPositionObservedAtUtcByConId[Air.ConId]);
        // An end marker from the older generation p0 is ignored, and Apply returns the very same
        // snapshot instance.
        Assert.Same(flat, PortfolioProjection.Apply(flat, Event(PortfolioEventKind.ValuesComplete, "p0")));

        // AccountReady false sends the portfolio back to Loading and clears its completion time.
        var notReady = PortfolioProjection.Apply(flat, Event(PortfolioEventKind.AccountValue) with
        {
            Value = new AccountValue { Key = "AccountReady", RawValue = "false", ReceivedAtUtc = Now }
        });
        Assert.Equal(PortfolioState.Loading, notReady.State);
        Assert.Null(notReady.CompletedAtUtc);
        // The broker's reset ends with the account ready again, which completes the same snapshot.
        Assert.Equal(PortfolioState.Ready, PortfolioProjection.Apply(notReady, Event(PortfolioEventKind.AccountValue) with
        {
            Value = new AccountValue { Key = "AccountReady", RawValue = "true", ReceivedAtUtc = Now }
        }).State);
    }
}
