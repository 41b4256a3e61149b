/*
 * Drives the workstation host through its text commands, and a few direct service calls, against a
 * TwsStandInServer on a local port. The printed replies are checked with substring and regex
 * assertions. Every test but the bar-builder one starts its own HostFixture and disposes it with
 * await using, so sessions, data roots and servers are not shared between tests. Replies that wait
 * on asynchronous broker traffic go through RunUntilAsync with a predicate for the awaited output;
 * immediate ones use RunAsync. Some tests add an HttpStandInServer, a second host or a restarted
 * TWS server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Host;
using DorneRa.IB.Session;
using HttpStandIn;
using TwsStandIn;

namespace DorneRa.Tests.Host;

// The broker and workspace jobs through the start's commands against the TWS stand-in,
// in four classes so that they run side by side.

/// <summary>The session and the instruments.</summary>
public sealed class BrokerSessionJobTests
{
    [Fact]
    public async Task Connects_retries_a_taken_client_id_reconnects_and_refuses_a_closed_port()
    {
        await using var host = HostFixture.Start();
        // Tws is non-null because Start runs a TWS server unless withTws is false. Its port is
        // reused by the second host and by the restarted server.
        var port = host.Tws!.Port;
        var text = await host.RunAsync("connect");
        // A bare connect uses client id 1 and reports the server's account.
        Assert.Contains($"Session: Connected 127.0.0.1:{port} client 1, accounts [{host.Tws.Account}] (Demo)", text);
        Assert.Matches(@"server time \d{8} \d\d:\d\d:\d\d UTC", text);

        // A second workstation is refused the taken id it names, and moves on to the next one by default.
        await using var second = HostFixture.Start(withTws: false, settings: new HostSettings { TwsPort = port });
        // Naming id 1, already held by the first host, fails; without an id the connect moves on
        // to client 2.
        Assert.Contains("connect failed", await second.RunAsync($"connect 127.0.0.1 {port} 1"));
        Assert.Contains("Connected 127.0.0.1:" + port + " client 2", await second.RunAsync("connect"));

        // TWS restarts on the same port: the session reconnects by itself.
        await host.Tws.DisposeAsync();
        // The new server listens on the freed port, so the first host's session has the same
        // endpoint to reconnect to.
        await using var restarted = new TwsStandInServer(seed: 1, alwaysOpen: true, instrumentFile: null);
        restarted.Start(port);
        // The session command is repeated until the reconnection shows.
        Assert.Contains("Reconnected.", await host.RunUntilAsync("session", output => output.Contains("Reconnected.")));
        Assert.Contains("Session: Disconnected", await host.RunAsync("disconnect"));

        // A listener on port 0 gets a free port from the system. Stopping it leaves nothing
        // listening there, so the connect fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Assert.Contains("connect failed", await host.RunAsync($"connect 127.0.0.1 {closed}"));
    }

    [Fact]
    public async Task A_second_connect_leaves_the_connected_session_connected()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        // The second connect still reports Connected, and the session keeps serving searches.
        Assert.Contains("Session: Connected", await host.RunAsync("connect"));
        Assert.Contains("IB:1003 conId 1003 AAPL", await host.RunAsync("search AAPL"));
    }

    [Fact]
    public async Task Searches_resolves_lists_a_future_chain_and_refuses_an_unknown_symbol()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        Assert.Contains("IB:1003 conId 1003 AAPL STK SMART/NASDAQ USD", await host.RunAsync("search AAPL"));
        Assert.Contains("TOTALENERGIES SE", await host.RunAsync("resolve TTE STK SMART EUR"));
        var chain = (await host.RunAsync("chain GC COMEX")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Expects at least two contracts, every line a COMEX USD future. The joined chain is the
        // message shown if the assert fails.
        Assert.True(chain.Length >= 2 && chain.All(line => line.Contains(" FUT COMEX USD ")), string.Join('\n', chain));
        // ZZZZ has no security definition, and that error is passed through in the reply.
        Assert.Contains("resolve failed: No security definition", await host.RunAsync("resolve ZZZZ"));
    }

}

/// <summary>The workspace and the futures rollover.</summary>
public sealed class WorkspaceJobTests
{
    [Fact]
    public async Task Keeps_the_watchlist_benchmark_dashboard_desk_and_applies_a_preset()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        await host.RunAsync("watchlist add AAPL");
        Assert.Contains("IB:1004", await host.RunAsync("watchlist add JPM"));
        await host.RunAsync("subscribe AAPL");
        await host.RunAsync("subscribe JPM");
        Assert.Contains("IB:1003 vs IB:1004 (JPM)", await host.RunAsync("benchmark AAPL JPM"));
        Assert.Contains("Dashboard: 8 columns.", await host.RunAsync("dashboard columns 8"));
        // 40 columns is refused with the 1 to 12 range, and the earlier 8 stays.
        Assert.Contains("1 to 12 columns", await host.RunAsync("dashboard columns 40"));
        // The layout summary shows one benchmark and the eight columns kept.
        Assert.Contains("1 benchmarks, dashboard of 8 columns", await host.RunAsync("layout"));
        await host.RunAsync("trading-desk sort Symbol desc");
        Assert.Contains("sort Symbol desc", await host.RunAsync("trading-desk"));
        // Removing JPM leaves its key out of the watchlist reply.
        Assert.DoesNotContain("IB:1004", await host.RunAsync("watchlist remove JPM"));

        var preset = Path.Combine(host.DataRoot, "preset.json");
        await File.WriteAllTextAsync(preset, """
            { "name": "Banks", "instruments": [ { "symbol": "JPM", "displaySymbol": "JPM", "securityType": "STK",
              "exchange": "SMART", "primaryExchange": "NYSE", "currency": "USD" } ] }
            """);
        // A preset is refused, before it touches anything, while broker operations (the daily bars
        // that arriving quotes queue) are pending or running, so it is tried again until they finish.
        var applied = await host.RunUntilAsync($"preset apply {preset}", output => !output.Contains("Wait for the broker operations"));
        Assert.Contains("Preset Banks applied.", applied);
        Assert.Contains("IB:1004 conId 1004 JPM", applied);
        // Applying the preset replaces the instruments, so JPM is present and AAPL is gone.
        Assert.DoesNotContain("AAPL", applied);
    }

    [Fact]
    public async Task Rolls_an_expired_future_to_its_successor_and_stops_on_one_without_successor()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        var preset = Path.Combine(host.DataRoot, "preset.json");
        await File.WriteAllTextAsync(preset, """
            { "name": "Gold", "instruments": [ { "persistenceKey": "IB:330001", "conId": 330001, "symbol": "GC", "displaySymbol": "GCZ5",
              "securityType": "FUT", "exchange": "COMEX", "currency": "USD", "multiplier": "100", "lastTradeDateOrContractMonth": "20251227" } ] }
            """);
        await host.RunUntilAsync($"preset apply {preset}", output => !output.Contains("Wait for the broker operations"));
        // GCZ5's contract date has passed, so rollover replaces it with a later GC contract whose
        // display symbol and eight-digit expiry the pattern accepts. The old contract then leaves
        // the watchlist.
        Assert.Matches(@"GCZ5 \(2025-12-27\) -> GC\w\d \d{8}", await host.RunAsync("rollover"));
        Assert.DoesNotContain("GCZ5", await host.RunAsync("watchlist"));

        await File.WriteAllTextAsync(preset, """
            { "name": "Dead", "instruments": [ { "persistenceKey": "IB:999001", "conId": 999001, "symbol": "ZZ", "displaySymbol": "ZZZ5",
              "securityType": "FUT", "exchange": "COMEX", "currency": "USD", "lastTradeDateOrContractMonth": "20251227" } ] }
            """);
        // ZZ has no successor contract, so applying that preset fails.
        Assert.Contains("preset failed", await host.RunUntilAsync($"preset apply {preset}", output => !output.Contains("Wait for the broker operations")));
    }

    [Fact]
    public async Task An_added_watchlist_instrument_is_in_the_runtime_when_the_save_returns()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        var workspace = host.Workstation.Workspace;
        var apple = await workspace.ResolveAsync(ResolvedInstrument.CreateLookupSeed("AAPL"));
        await workspace.SaveWatchlistAsync([apple]);
        // By the time SaveWatchlistAsync returns, the runtime holds the saved instrument as
        // subscribed. An empty list removes its state.
        Assert.True(host.Workstation.Runtime.GetState(apple.StableKey)?.IsSubscribed);
        await workspace.SaveWatchlistAsync([]);
        Assert.Null(host.Workstation.Runtime.GetState(apple.StableKey));
    }

    [Fact]
    public async Task A_market_pulse_future_survives_the_rollover_of_another_future()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        var workstation = host.Workstation;
        // The oil item of the market pulse comes from the layout, and the loop waits up to 20
        // seconds for its subscription.
        var oil = (await workstation.Workspace.LoadLayoutAsync()).MarketPulse.Items.Single(item => item.Role == MarketPulseRole.Oil).ResolvedInstrumentKey;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (workstation.Runtime.GetState(oil!)?.IsSubscribed != true && DateTime.UtcNow < deadline) await Task.Delay(100);
        // Saving an expired GC future directly gives the rollover exactly one instrument to
        // replace.
        await workstation.WorkspaceCoordinator.SaveWatchlistAsync([new ResolvedInstrument { PersistenceKey = "IB:330001", ConId = 330001, Symbol = "GC",
            DisplaySymbol = "GCZ5", SecurityType = "FUT", Exchange = "COMEX", Currency = "USD", Multiplier = "100", LastTradeDateOrContractMonth = "20251227" }]);
        // The service is built from the workstation's own coordinator, broker, runtime and
        // diagnostics, so its changes land in the runtime checked below.
        var rollover = await new FuturesRolloverService(workstation.WorkspaceCoordinator, workstation.Broker, workstation.Runtime, workstation.Diagnostics).RunAsync();
        Assert.Single(rollover.Replacements);
        // Replacing the GC future leaves the pulse's oil future subscribed.
        Assert.True(workstation.Runtime.GetState(oil)?.IsSubscribed);
    }

}

/// <summary>Market data, its day archive and history.</summary>
public sealed class MarketDataJobTests
{
    /// <summary>
    /// Parses the first capture group of pattern as the count.
    /// </summary>
    private static int Count(string text, string pattern) => int.Parse(Regex.Match(text, pattern).Groups[1].Value);

    [Fact]
    public async Task Streams_a_moving_quote_archives_its_bars_and_reads_them_back_after_a_restart()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        await host.RunAsync("watchlist add AAPL");
        Assert.Contains("IB:1003: Quote Accepted", await host.RunAsync("subscribe AAPL"));
        Assert.Contains("tape precision on", await host.RunAsync("feeds AAPL precision on"));
        // Takes the text between last and bid in the quote line.
        static string Last(string quotes) => Regex.Match(quotes, @"last (\S+) bid").Groups[1].Value;
        // Waits for a live quote with a non-zero last, then for a different last, which shows the
        // quote moves.
        var first = Last(await host.RunUntilAsync("quotes AAPL", output => output.Contains("feeds quote Live") && Last(output) != "0"));
        Assert.NotEqual(first, Last(await host.RunUntilAsync("quotes AAPL", output => Last(output) != first)));
        // Bars reach the archive over time, so this waits up to 60 seconds for at least one.
        var archived = await host.RunUntilAsync("bars AAPL 10", output => Count(output, @"IB:1003: (\d+) bars") > 0, seconds: 60);
        Assert.Contains("Gold (Gold): IB:", await host.RunAsync("pulse"));
        // Tape precision is for stocks and futures only.
        await host.RunAsync("subscribe CAC40 IND MONEP EUR");
        Assert.Contains("available for stocks and futures", await host.RunAsync("feeds CAC40 precision on"));

        await host.RestartAsync();
        var reread = await host.RunAsync("bars AAPL 10");
        // After the restart the archive is read back with at least as many bars as before, while
        // AAPL is no longer subscribed.
        Assert.True(Count(reread, @"IB:1003: (\d+) bars") >= Count(archived, @"IB:1003: (\d+) bars"), reread);
        Assert.Contains("IB:1003 AAPL (not subscribed)", await host.RunAsync("quotes AAPL"));
    }

    [Fact]
    public async Task Backfills_history_schedules_the_session_recovery_and_reports_a_range_without_data()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        await host.RunAsync("subscribe AAPL");
        // The backfill must return at least one bar before the session bars and recovery are read.
        Assert.True(Count(await host.RunAsync("backfill AAPL 2"), @"IB:1003: (\d+) bars") > 0);
        Assert.Contains("IB:1003:", await host.RunAsync("bars AAPL 5 session"));
        Assert.Contains("IB:1003: ", await host.RunAsync("recovery AAPL"));
        // A start in 1999 gets no data, and the HMDS message is passed back.
        Assert.Contains("HMDS query returned no data", await host.RunAsync("backfill AAPL 10 1999-06-01"));
    }

    [Fact]
    public async Task The_market_pulse_resolves_an_index_search_result_on_its_primary_exchange()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        var pulse = await host.RunAsync("pulse");
        // The pulse's index items resolve to keys IB:2001 and IB:2002.
        Assert.Contains("CAC 40 (Cac40): IB:2001", pulse);
        Assert.Contains("Dow Jones (DowJones): IB:2002", pulse);
    }

    [Fact]
    public void A_quiet_five_second_slot_gets_a_filler_bar_at_the_last_traded_price()
    {
        // As the session joins the builder: a trade, then the broker's bars of the next two slots.
        var start = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        // The start is a whole second count, 1,800,000,000. The trade at +6 s falls in the slot
        // starting at +5, so +10 opens the next, quiet slot.
        var builder = new TransactionBarBuilder("IB:1001", start);
        builder.Apply(new TradePrint { SchemaVersion = 1, InstrumentKey = "IB:1001", TimestampUtc = start.AddSeconds(6), Price = 57.08m, Size = 100, Source = MarketTradeSource.Last });
        // With confirmed precision and no broker trades in the slot, the filler is priced at the
        // last trade, 57.08, with volume 0, and is complete.
        var quiet = builder.EmptyInterval(start.AddSeconds(10), builder.LastTradeSource!.Value, precisionConfirmed: true, nativeHadTrades: false)!;
        Assert.Equal((57.08m, 57.08m, 0L, false, MarketTradeSource.Last), (quiet.Open, quiet.Close, quiet.Volume, quiet.IsPartial, quiet.Source));
        // The filler is complete, so the broker's own bar of that slot is not published.
        Assert.True(builder.HasCompleteBar(start.AddSeconds(10)));
        // Where the broker saw volume that no trade explains, the filler is partial and keeps the broker's bar.
        var unexplained = builder.EmptyInterval(start.AddSeconds(15), MarketTradeSource.Last, precisionConfirmed: true, nativeHadTrades: true)!;
        // At +15 the broker reported trades that no print explains, so the filler is partial and
        // flags a volume gap.
        Assert.True(unexplained.IsPartial && unexplained.HasVolumeGap);
        Assert.False(builder.HasCompleteBar(start.AddSeconds(15)));
    }
}

/// <summary>Transactions and trade evidence, diagnostics.</summary>
public sealed class RecoveryAndDiagnosticsJobTests
{
    [Fact]
    public async Task Rereads_other_operations_verifies_evidence_and_refuses_evidence_and_recovery_it_cannot_apply()
    {
        // Data root of the HTTP server that the host reaches through its CboeBaseUri setting.
        var standInData = Directory.CreateTempSubdirectory("dornera-cboe-").FullName;
        await using var standIn = await HttpStandInServer.StartAsync(standInData);
        await using var host = HostFixture.Start(settings: new HostSettings { CboeBaseUri = standIn.BaseUri }, http: new HttpClient(standIn.CreateTrustingHandler()));
        await host.RunAsync("connect");
        await host.RunAsync("subscribe TTE STK SMART EUR");
        Assert.Matches(@"official:\S+ \S+ [\d.]+ x \d+ \w+ Unknown",
            await host.RunUntilAsync("operations-other TTE", output => output.Contains(" Unknown"), seconds: 60));

        var evidence = Path.Combine(host.DataRoot, "evidence.json");
        await File.WriteAllTextAsync(evidence, $$"""
            [ { "instrumentKey": "IB:1001", "observationId": "absent", "brokerTimestampUtc": "{{DateTimeOffset.UtcNow:O}}",
                "brokerPrice": 56.6, "size": 10, "evidence": { "provider": "Cboe" } } ]
            """);
        // Evidence naming an observation that does not exist is rejected with the message
        // asserted.
        Assert.Contains("introuvable", await host.RunAsync($"evidence import {evidence}"));

        // The CBOE file the evidence names, served by the HTTP stand-in at the `cboeBaseUri` setting.
        const string record = "2026-12-11T09:00:01.123Z,TTE,56.60,10";
        var csv = Encoding.UTF8.GetBytes("time,symbol,price,size\n" + record + "\n");
        Directory.CreateDirectory(Path.Combine(standInData, "cboe"));
        // The served file holds a header and the single record the evidence quotes.
        await File.WriteAllBytesAsync(Path.Combine(standInData, "cboe", "tte.csv"), csv);
        // sha256 is the upper-case hex of the same bytes written above, and rawRecord is that
        // exact line, so the evidence agrees with the served file.
        await File.WriteAllTextAsync(evidence, $$"""
            [ { "instrumentKey": "IB:1001", "observationId": "tte-1", "brokerTimestampUtc": "{{DateTimeOffset.UtcNow:O}}", "brokerPrice": 56.6, "size": 10,
                "evidence": { "provider": "Cboe", "sourceUrl": "https://cdn.cboe.com{{HttpStandInServer.CboePath}}/tte.csv",
                  "sha256": "{{Convert.ToHexString(SHA256.HashData(csv))}}", "rawRecord": "{{record}}" } } ]
            """);
        Assert.Contains($"tte-1: verified against https://cdn.cboe.com{HttpStandInServer.CboePath}/tte.csv.", await host.RunAsync($"evidence verify {evidence}"));
        await host.RunAsync("subscribe CAC40 IND MONEP EUR");
        // Transactions, like tape precision, are refused for the CAC40 index.
        Assert.Contains("available for stocks and futures", await host.RunAsync("transactions CAC40"));
    }

    [Fact]
    public async Task Reports_diagnostics_operations_capture_and_the_trace_files()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        await host.RunAsync("subscribe AAPL");
        await host.RunAsync("resolve ZZZZ");
        // The resolve failure reaches the diagnostics log asynchronously, so the command is
        // repeated until it appears.
        Assert.Contains("No security definition", await host.RunUntilAsync("diagnostics 200", text => text.Contains("No security definition")));
        // Diagnostics also carry an instrument-context entry for the subscribed AAPL.
        Assert.Contains("instrument-context IB:1003", await host.RunAsync("diagnostics 200"));
        Assert.DoesNotContain("failed", await host.RunAsync("operations"));
        // Capture is awaited until the normalized-market queue has taken in at least one item.
        // Then both queues must show non-zero in and out counts.
        var capture = await host.RunUntilAsync("capture", output => Regex.IsMatch(output, @"normalized-market: .* in [1-9]"));
        Assert.Matches(@"official-market-callbacks: queued \d+ \(high \d+\), in [1-9]\d* out [1-9]", capture);
        Assert.Matches(@"normalized-market: queued \d+ \(high \d+\), in [1-9]\d* out [1-9]", capture);
        // The trace is a per-day SQLite file under logs/trace with a non-zero size.
        Assert.Matches(@"logs[/\\]trace[/\\]\d{4}-\d\d-\d\d\.sqlite [1-9]\d* bytes", await host.RunAsync("trace"));
    }
}
