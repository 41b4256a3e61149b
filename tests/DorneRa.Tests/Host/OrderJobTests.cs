using System.Globalization;
using System.Text.RegularExpressions;
using DorneRa.Domain;
using static System.FormattableString;

namespace DorneRa.Tests.Host;

// The order and account jobs through the command shell against the TWS stand-in, one class a job so that they run
// side by side: brackets under the pre-trade risk check and paper consent, amendments,
// cancellations and the scheduled close, the portfolio, the trading ledger, the order desk and the
// account dashboard.

public sealed class BracketJobTests
{
    [Fact]
    public async Task A_bracket_passes_the_risk_check_and_is_sent_only_under_paper_consent()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account, entry) = (session.Host, session.Account, session.Entry);

        var refused = await host.RunAsync(Invariant($"bracket {account} AIR buy 10 {entry} {entry - 3} {entry + 3} budget=10"));
        Assert.Contains("Account nominal stop risk including working entries and earlier proposals would exceed its budget.", refused);
        Assert.Contains("No order was sent.", refused);

        var id = OrderSession.Id(await session.PrepareBracketAsync());
        Assert.Contains("Confirm the paper session", await host.RunAsync($"bracket-send {id}"));
        Assert.Contains("Armed interactive consent for " + account, await host.RunAsync($"arm {account}"));
        Assert.Contains("SentAwaitingBroker", await session.SendBracketAsync(id));
        await host.RunUntilAsync($"account {account}", text => text.Contains("1 open positions"));
        Assert.Contains("Reconciled", await host.RunAsync($"bracket-reconcile {id}"));
    }

}

public sealed class AmendmentJobTests
{
    [Fact]
    public async Task An_acknowledged_stop_amendment_is_sent_and_observed_and_a_repair_finds_nothing_to_do()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account, entry) = (session.Host, session.Account, session.Entry);
        var id = await session.FilledBracketAsync();

        Assert.Contains("Acknowledge the linked-order risk", await host.RunAsync(Invariant($"amend {id} stop stop={entry - 2.5m}")));
        var amendment = OrderSession.Id(await host.RunAsync(Invariant($"amend {id} stop stop={entry - 2.5m} ack")));
        Assert.Contains("SentAwaitingBroker", await host.RunAsync($"amend-send {amendment}"));
        await host.RunUntilAsync($"account {account}", text => text.Contains("Orders: Ready"));
        Assert.Contains("ObservedRequestedParameters", await host.RunAsync($"amend-reconcile {amendment}"));
        Assert.Contains($"stp {entry - 2.5m:0.####} ref", await host.RunAsync("ledger"));
        Assert.Contains($"Bracket {id} Buy 10 AIR: Reconciled, protection StopCovered (open 10)", await host.RunAsync("orders"));
        Assert.Contains("The exit quantities already match the open exposure.", await host.RunAsync($"repair {id} ack"));
    }

}

public sealed class CloseJobTests
{
    [Fact]
    public async Task A_cancelled_target_and_the_scheduled_close_leave_the_account_flat()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account) = (session.Host, session.Account);
        var id = await session.FilledBracketAsync();

        Assert.Contains("Cancel and reconcile every owned order first.", await host.RunAsync($"liquidate {id} 10 ack"));
        var cancellation = OrderSession.Id(await host.RunAsync($"cancel {id} target ack"));
        Assert.Contains("SentAwaitingBroker", await host.RunAsync($"cancel-send {cancellation}"));
        await host.RunUntilAsync($"account {account}", text => text.Contains("Orders: Ready"));
        Assert.Contains("ConfirmedCancelled", await host.RunAsync($"cancel-reconcile {cancellation}"));

        Assert.Contains("acknowledge cancellation and market-execution risk", await host.RunAsync($"close {id}"));
        await host.RunAsync($"arm-mandate {account}");
        var closed = await host.RunAsync($"close {id} ack");
        Assert.Contains("LiquidationObserved", closed);
        Assert.Contains("Closed: All owned orders are terminal and the fresh account position is flat.", closed);
        Assert.Contains("0 open positions", await host.RunAsync("positions"));
    }

}

public sealed class PortfolioJobTests
{
    [Fact]
    public async Task The_portfolio_of_a_reported_account_shows_its_values_positions_and_pnl()
    {
        await using var session = await OrderSession.StartAsync(selectAccount: false);
        var (host, account) = (session.Host, session.Account);

        Assert.Contains(account, await host.RunAsync("accounts"));
        Assert.Contains("Select an account reported by IB.", await host.RunAsync("account DU0000001"));
        Assert.Contains($"Portfolio {account}: Ready, 0 open positions.", await host.RunAsync($"account {account}"));
        Assert.Contains("AvailableFunds = ", await host.RunAsync("values AvailableFunds"));
        Assert.Contains("Account: daily", await host.RunUntilAsync("pnl", text => text.Contains("Account: daily")));
    }

}

public sealed class LedgerJobTests
{
    [Fact]
    public async Task The_ledger_desk_dashboard_and_stop_risk_show_a_protected_bracket()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account) = (session.Host, session.Account);
        var id = await session.FilledBracketAsync();

        var ledger = await host.RunAsync("ledger");
        var entryOrder = ledger.Split('\n').First(line => line.Contains("BUY 10 AIR LMT")).Trim().Split(' ')[1];
        Assert.Contains($"ref {id}: Filled, executed 10", ledger);
        Assert.Contains($"Bracket {id} Buy 10 AIR: Reconciled, protection StopCovered (open 10)", await host.RunAsync("orders"));
        Assert.Contains($"Ticket: {account} Buy 10 AIR", await host.RunAsync($"ticket {entryOrder}"));
        Assert.Contains("Select the root entry order", await host.RunAsync($"ticket {int.Parse(entryOrder, CultureInfo.InvariantCulture) + 2}"));
        var dashboard = await host.RunAsync("account-dashboard");
        Assert.Contains("complete snapshots", dashboard);
        Assert.Contains("Opened 1 / 4", dashboard);
        Assert.Matches(@"Stop risk \d+\.\d+ of 100 EUR\.", await host.RunAsync("stoprisk 100"));
    }

}

public sealed class LateFillRuleTests
{
    [Fact]
    public async Task An_entry_that_fills_before_the_account_is_observed_is_covered_once_it_is()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account) = (session.Host, session.Account);
        // More than the stand-in ever quotes at once: the entry fills in parts, the last ones after the restart.
        var intent = await session.PrepareBracketAsync(1000, new TradingRiskPolicy { MaxOrderNotional = 1e6m, MaxAccountGrossNotional = 1e6m, MaxStopRisk = 1e4m });
        await host.RunAsync($"arm {account}");
        await session.SendBracketAsync(intent.Id);
        await host.RunUntilAsync("ledger", text => text.Contains("BUY 1000 AIR LMT"));
        await session.RestartAndConnectAsync();
        await host.Workstation.Portfolio.SelectAsync(account);
        await host.RunUntilAsync("positions", text => text.Contains("AIR 1000 @"));
        await host.RunAsync($"account {account}");
        Assert.Contains($"Bracket {intent.Id} Buy 1000 AIR: SentAwaitingBroker, protection StopCovered (open 1000)", await host.RunAsync("orders"));
    }
}

public sealed class BudgetRepairRuleTests
{
    [Fact]
    public async Task A_budgeted_bracket_whose_entry_was_cut_short_gets_its_exit_repair_but_no_stop_move()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account) = (session.Host, session.Account);
        // Far more than the stand-in fills in a few seconds: the entry is still working, part-filled, when it is cancelled.
        var intent = await session.PrepareBracketAsync(5000, new TradingRiskPolicy
            { MaxOrderNotional = 1e7m, MaxAccountGrossNotional = 1e7m, MaxStopRisk = 1e5m, MaxAccountStopRisk = 1e5m });
        await host.RunAsync($"arm {account}");
        await session.SendBracketAsync(intent.Id);
        await host.RunUntilAsync("ledger", text => Regex.IsMatch(text, $@"BUY 5000 AIR LMT .* ref {intent.Id}: Submitted, executed [1-9]"));
        var cancellation = OrderSession.Id(await host.RunAsync($"cancel {intent.Id} entry ack"));
        Assert.Contains("SentAwaitingBroker", await host.RunAsync($"cancel-send {cancellation}"));
        await host.RunUntilAsync($"account {account}", text => text.Contains("Orders: Ready"));
        Assert.Contains("ConfirmedCancelled", await host.RunAsync($"cancel-reconcile {cancellation}"));
        await host.RunUntilAsync("orders", text => text.Contains("protection Conflict"));

        // The price check reads the entry's average execution price, which is off the price grid when the entry filled at two prices.
        var prices = Regex.Matches(await host.RunAsync("ledger"), $@"execution \S+ BOT \d+ @ (\S+) order {intent.Plan.Reservation.FirstOrderId}\s")
            .Select(match => match.Groups[1].Value).Distinct().Count();
        Assert.Contains(prices == 1 ? "is unknown: Conflict" : "on the contract's price grid",
            await host.RunAsync(Invariant($"amend {intent.Id} stop stop={session.Entry - 2.5m} ack")));
        Assert.Contains(": Prepared.", await host.RunAsync($"repair {intent.Id} ack"));
    }
}

public sealed class EarlyLedgerRuleTests
{
    [Fact]
    public async Task Reading_the_ledger_before_an_account_is_selected_loses_none_of_its_journal()
    {
        await using var session = await OrderSession.StartAsync();
        var (host, account) = (session.Host, session.Account);
        await session.FilledBracketAsync();
        await session.RestartAndConnectAsync();
        await host.RunAsync("ledger");
        await host.RunAsync($"account {account}");
        Assert.Matches(@"Stop risk \d+\.\d+ of 100 EUR\.", await host.RunAsync("stoprisk 100"));
    }
}

/// <summary>A connected workstation with AIR's live quote and, unless asked not to, the paper account selected.</summary>
internal sealed class OrderSession : IAsyncDisposable
{
    public required HostFixture Host { get; init; }
    public required string Account { get; init; }
    /// <summary>A buy limit a little above the ask, on the price grid, so that it fills at once.</summary>
    public required decimal Entry { get; init; }

    public static async Task<OrderSession> StartAsync(bool selectAccount = true)
    {
        var host = HostFixture.Start();
        var workstation = host.Workstation;
        await workstation.Workspace.ConnectAsync(workstation.SessionOptions);
        var air = (await workstation.Workspace.SearchAsync("AIR"))[0];
        await workstation.Workspace.SubscribeAsync(await workstation.Workspace.ResolveAsync(air));
        var deadline = DateTime.UtcNow.AddSeconds(20);
        decimal ask;
        while ((ask = workstation.Workspace.GetRuntimeSnapshot().FirstOrDefault(state => state.Instrument.Symbol == "AIR")?.Quote?.Ask ?? 0) <= 0
            && DateTime.UtcNow < deadline) await Task.Delay(100);
        var account = workstation.BrokerClient.Snapshot.ManagedAccounts;
        if (selectAccount) await host.RunAsync($"account {account}");
        return new OrderSession { Host = host, Account = account, Entry = Math.Ceiling(ask / 0.05m) * 0.05m + 0.5m };
    }

    /// <summary>A bracket sent under consent, its entry filled in full (the stand-in may fill it in parts) and its three legs reconciled.</summary>
    public async Task<string> FilledBracketAsync()
    {
        var id = OrderSession.Id(await PrepareBracketAsync());
        await Host.RunAsync($"arm {Account}");
        await SendBracketAsync(id);
        await Host.RunUntilAsync("ledger", text => text.Contains($"ref {id}: Filled, executed 10"));
        await Host.RunUntilAsync($"account {Account}", text => text.Contains("1 open positions"));
        Assert.Contains("Reconciled", await Host.RunAsync($"bracket-reconcile {id}"));
        return id;
    }

    /// <summary>
    /// The risk check needs a fresh live quote, which a heavily loaded machine may hold back for a
    /// while: the checked steps run until they pass, and print the last refusal if they never do.
    /// </summary>
    public async Task<string> PrepareBracketAsync()
    {
        var prepared = await Host.RunUntilAsync(Invariant($"bracket {Account} AIR buy 10 {Entry} {Entry - 3} {Entry + 3}"),
            text => text.StartsWith("Bracket IBO-", StringComparison.Ordinal));
        Assert.True(prepared.StartsWith("Bracket IBO-", StringComparison.Ordinal), prepared);
        return prepared;
    }

    /// <summary>
    /// A bracket of AIR under its own policy, prepared through the order desk as `bracket` does; the
    /// risk check runs for up to 20 seconds, as a loaded machine may hold the fresh live quote back.
    /// </summary>
    public async Task<OrderIntent> PrepareBracketAsync(decimal quantity, TradingRiskPolicy policy)
    {
        var draft = new BracketDraft
        {
            Account = Account, Instrument = Host.Workstation.Workspace.GetRuntimeSnapshot().First(state => state.Instrument.Symbol == "AIR").Instrument, Quantity = quantity,
            EntryLimit = Entry, StopPrice = Entry - 3, TargetPrice = Entry + 3, GoodTillUtc = DateTimeOffset.UtcNow.AddHours(1),
        };
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(250))
            try { return await Host.Workstation.Orders.PrepareBracketAsync(draft, policy); }
            catch (InvalidOperationException) when (DateTime.UtcNow < deadline) { }
    }

    public async Task<string> SendBracketAsync(string id)
    {
        var sent = await Host.RunUntilAsync($"bracket-send {id}", text => text.Contains("SentAwaitingBroker"));
        Assert.True(sent.Contains("SentAwaitingBroker"), sent);
        return sent;
    }

    /// <summary>
    /// Restarts and connects again as the same client once TWS has let the old connection go: a
    /// taken client id would give another connection, whose brackets are not its own.
    /// </summary>
    public async Task RestartAndConnectAsync()
    {
        await Host.RestartAsync();
        var settings = Host.Workstation.Settings;
        Assert.Contains("Session: Connected", await Host.RunUntilAsync($"connect {settings.TwsHost} {settings.TwsPort} {settings.ClientId}",
            text => text.Contains("Session: Connected")));
    }

    public ValueTask DisposeAsync() => Host.DisposeAsync();

    public static string Id(string printed) => printed.Split(' ')[1];
}
