/*
 * Drives the analysis, strategy, audio and session-plan commands of a HostFixture's shell and
 * asserts on the printed text with substrings and regular expressions. SubscribeAsync is the
 * shared entry point: it connects on first use, resolves a search result and subscribes it, and
 * the second class reuses it. Output that depends on live broker traffic is awaited in three ways:
 * RunUntilAsync predicates, fixed delays, or PrintedAsync polling of host.Printed. Tests that read
 * the archive build their times from the current UTC clock, the Europe/Paris zone and
 * BackfillAsync's four-minute windows.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Domain;

namespace DorneRa.Tests.Host;

/// <summary>
/// The analysis jobs as the start joins them: the broker is driven through the Workstation's
/// services (connect, subscribe, backfill), the jobs through their commands.
/// </summary>
public sealed class AnalysisJobTests
{
    /// <summary>
    /// Connects only when the session is not already Connected, so later calls in a test reuse one
    /// session. First throws if the search has no result of the requested security type. The method
    /// returns the resolved, subscribed instrument, whose StableKey the commands take.
    /// </summary>
    internal static async Task<ResolvedInstrument> SubscribeAsync(HostFixture host, string symbol, string type = "STK")
    {
        var workspace = host.Workstation.Workspace;
        if (workspace.Session.State != BrokerConnectionState.Connected) await workspace.ConnectAsync(host.Workstation.SessionOptions);
        var found = (await workspace.SearchAsync(symbol)).First(item => item.SecurityType == type);
        // An index is resolved on its own exchange, as TWS asks.
        var instrument = await workspace.ResolveAsync(type == "IND" ? found with { Exchange = found.PrimaryExchange } : found);
        await workspace.SubscribeAsync(instrument);
        return instrument;
    }

    /// <summary>
    /// Backfills the four minutes ending at end (for a noon end, 11:56 to 12:00 UTC), with the bar
    /// type given by what, such as MIDPOINT.
    /// </summary>
    private static Task BackfillAsync(HostFixture host, ResolvedInstrument instrument, DateTimeOffset end, string what) =>
        host.Workstation.Workspace.BackfillHistoricalRealtimeBarsAsync(instrument, new HistoricalRealtimeBarBackfillRequest
        {
            InstrumentKey = instrument.StableKey, EndTimestampUtc = end, Duration = TimeSpan.FromMinutes(4), WhatToShow = what
        });

    [Fact]
    public async Task Scan_daily_week_gap_and_liquidity_read_the_subscribed_instruments()
    {
        await using var host = HostFixture.Start();
        // Before any subscription, scan refuses and asks for instruments.
        Assert.Contains("subscribe instruments first", await host.RunAsync("scan"));
        await SubscribeAsync(host, "TTE");
        await SubscribeAsync(host, "AAPL");

        // The pattern requires TTE's row to show a measured change with two decimals, which needs
        // quotes to have arrived, not just the subscription.
        const string measured = @"TTE\s+EUR stocks\s+change -?\d+\.\d\d%";
        var scan = await host.RunUntilAsync("scan", text => text.Contains("AAPL") && System.Text.RegularExpressions.Regex.IsMatch(text, measured));
        Assert.Matches(measured, scan);
        Assert.Contains("Breadth: 2 rows", scan);
        Assert.Matches(@"TTE \d{4}-\d\d-\d\d: previous close \d", await host.RunAsync("daily TTE"));
        var week = await host.RunAsync("week TTE");
        Assert.Contains("TTE: five-day performance", week);
        // The live row of today's session shows on weekdays only.
        if (TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris")).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) Assert.Matches(@"\d{4}-\d\d-\d\d\* last \d", week);
        Assert.Contains("TTE: gap ", await host.RunAsync("gap TTE"));
        Assert.Contains("Comparison budget: 5000 EUR", await host.RunAsync("liquidity TTE 5000"));
        // BNP was never subscribed, so daily refuses it by name.
        Assert.Contains("No instrument BNP in the workspace", await host.RunAsync("daily BNP"));
    }

    [Fact]
    public async Task A_stock_quoted_with_its_previous_close_gets_the_previous_sessions_range()
    {
        await using var host = HostFixture.Start();
        await SubscribeAsync(host, "TTE");
        // The stand-in's quote carries the previous close; the range comes from the daily bars.
        const string range = @"previous session \d{4}-\d\d-\d\d high [1-9][\d.]* low [1-9]";
        // Both high and low must start with a non-zero digit, so a zero range keeps the wait going
        // until the daily bars give real values.
        Assert.Matches(range, await host.RunUntilAsync("gap TTE", text => System.Text.RegularExpressions.Regex.IsMatch(text, range)));
    }

    [Fact]
    public async Task Market_events_follow_the_triggers_and_index_markers_read_the_archived_bell_bar()
    {
        await using var host = HostFixture.Start();
        var tte = await SubscribeAsync(host, "TTE");
        var cac = await SubscribeAsync(host, "CAC40", "IND");
        // No trigger is enabled yet, so the event list starts empty.
        Assert.Contains("No market event yet.", await host.RunAsync("events"));
        // A block event on the book once the first quotes are the baseline.
        await host.RunUntilAsync("scan", text => text.Contains("spread 0"));
        // The background watch (twice a second) takes that baseline before the trigger is enabled.
        await Task.Delay(TimeSpan.FromSeconds(2));
        // The trigger is turned on by saving TTE's preferences with a block threshold of 1, only
        // after the baseline wait above.
        var preferences = await host.Workstation.Workspace.LoadPreferencesAsync(tte.StableKey);
        await host.Workstation.Workspace.SavePreferencesAsync(preferences with
        {
            Triggers = preferences.Triggers with { BookBlockEventEnabled = true, BookBlockEventValue = 1 }
        });
        // The block may be buying or selling, depending on the quotes, so the pattern accepts
        // either.
        var ev = await host.RunUntilAsync("events", text => text.Contains("BookEvent"));
        Assert.Matches(@"TTE\s+BookEvent (BUYING|SELLING) block", ev);

        // The CAC 40 opening bell of the last weekday, from midpoint bars backfilled into the archive.
        var day = DateTime.UtcNow.Date.AddDays(-1);
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(-1);
        var paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");
        // Kind is set to Unspecified because ConvertTimeToUtc with a source zone throws for a
        // Utc-kind DateTime, and UtcNow.Date is one. The result is 09:01 Paris as a UTC instant,
        // so the literal Z in the format strings below is accurate.
        var bell = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.AddHours(9).AddMinutes(1), DateTimeKind.Unspecified), paris));
        // The backfill covers the four minutes ending two minutes after the bell, so the archive
        // holds the bell bar.
        await BackfillAsync(host, cac, bell.AddMinutes(2), "MIDPOINT");
        // Asked as of one minute before the bell, no marker exists yet. Asked as of two minutes
        // after, the SessionOpen marker reads the archived bell bar against the previous close.
        Assert.Contains("No index marker", await host.RunAsync($"markers {bell.AddMinutes(-1):yyyy-MM-ddTHH:mm:ssZ}"));
        Assert.Matches(@"\d\d:\d\d:00Z CAC 40\s+SessionOpen\s+\d+(\.\d+)? against previous close", await host.RunAsync($"markers {bell.AddMinutes(2):yyyy-MM-ddTHH:mm:ssZ}"));
    }

    [Fact]
    public async Task Opportunity_scanner_is_fed_by_the_live_session_and_takes_its_future_pair()
    {
        await using var host = HostFixture.Start();
        await SubscribeAsync(host, "TTE");
        var fce = await SubscribeAsync(host, "CAC40", "FUT");
        var ym = await SubscribeAsync(host, "YM", "FUT");

        // The two futures' stable keys form the pair, and the command is repeated until TTE's row
        // appears.
        var text = await host.RunUntilAsync($"opportunities {fce.StableKey} {ym.StableKey}", output => output.Contains("TTE"));
        Assert.Contains("connected)", text);
        Assert.Contains($"Futures {fce.DisplaySymbol} / {ym.DisplaySymbol}", text);
        Assert.Matches(@"TTE\s+\w+ \w+ session \w+ strength", text);
        // NOPE is unknown to the workspace, so the command is refused.
        Assert.Contains("No instrument NOPE", await host.RunAsync("opportunities NOPE YM"));
    }

    [Fact]
    public async Task Base100_replays_archived_bars_into_relative_strength_and_its_csv()
    {
        await using var host = HostFixture.Start();
        var tte = await SubscribeAsync(host, "TTE");
        var cac = await SubscribeAsync(host, "CAC40", "IND");
        // Yesterday noon (UTC): the archive's day and the Paris market day agree, and no live bar
        // joins the backfilled ones.
        var end = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1).AddHours(12), TimeSpan.Zero);
        // Midpoint bars fill every five seconds, so each minute has the bar at second 55 it needs.
        await BackfillAsync(host, tte, end, "MIDPOINT");
        await BackfillAsync(host, cac, end, "MIDPOINT");
        // The anchor is the first complete minute of the backfilled window, in Paris time.
        var anchor = TimeZoneInfo.ConvertTime(end.AddMinutes(-3), TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"));
        var csv = Path.Combine(host.DataRoot, "base100.csv");

        // Paris differs from UTC by whole hours, so the anchor minute is 57 in both zones. The :55
        // second makes 11:57:55 UTC the anchor bar.
        var text = await host.RunAsync($"base100 {tte.StableKey} {cac.StableKey} date={anchor:yyyy-MM-dd} anchor={anchor:HH:mm}:55 csv={csv}");
        // 11:57:55, 11:58:55 and 11:59:55 UTC, the first being the anchor itself.
        Assert.Contains("3 common minute(s)", text);
        // At the anchor both series are rebased to 100, so the trend there is 0.
        Assert.Matches(@"\d\d:57:55 source 100 benchmark 100 trend 0", text);
        var rows = File.ReadAllLines(csv);
        Assert.StartsWith("Method,CapturedAtUtc,SourceKey", rows[0]);
        // The header plus one row for each of the three common minutes.
        Assert.Equal(4, rows.Length);
        // 03:00:55 lies outside the backfilled minutes, so no anchor bar is found.
        Assert.Contains("Missing Base100 anchor", await host.RunAsync($"base100 {tte.StableKey} {cac.StableKey} anchor=03:00:55"));
    }
}

/// <summary>Strategy profiles and observation, audio cues and the session plan through the shell.</summary>
public sealed class StrategyAudioPlanJobTests
{
    [Fact]
    public async Task Strategy_profiles_round_trip_and_an_observation_replays_the_recorded_events()
    {
        await using var host = HostFixture.Start();
        var settingsFile = Path.Combine(host.DataRoot, "momentum.json");
        var settings = new StrategyProfileSettings("Momentum",
            new BacktestConfiguration
            {
                Strategy = BacktestStrategy.AutoTrade, ExecutionModel = BacktestExecutionModel.NextQuoteSizeV1,
                AutoTrade = new AutoTradeConfiguration { EnabledInstrumentKeys = ["IB:1001", "IB:1003"] }
            }, new TradingRiskPolicy());
        // File.WriteAllTextAsync does not create directories, so the data root is made first.
        Directory.CreateDirectory(host.DataRoot);
        // JsonStringEnumConverter writes the enums by name.
        await File.WriteAllTextAsync(settingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));

        // Saving under the same name again raises the revision from 1 to 2.
        Assert.Contains("Saved Momentum, revision 1.", await host.RunAsync($"strategy save Momentum {settingsFile}"));
        Assert.Contains("Saved Momentum, revision 2.", await host.RunAsync($"strategy save Momentum {settingsFile}"));
        var exported = Path.Combine(host.DataRoot, "momentum.profile.json");
        Assert.Contains("Exported", await host.RunAsync($"strategy export Momentum {exported}"));
        // An import under a new name starts that profile at revision 1.
        Assert.Contains("Imported Copy, revision 1.", await host.RunAsync($"strategy import {exported} Copy"));
        Assert.Contains("Deleted Copy.", await host.RunAsync("strategy delete Copy"));
        var list = await host.RunAsync("strategy list");
        Assert.Contains("Momentum: AutoTrade \"Momentum\", revision 2", list);
        Assert.DoesNotContain("Copy", list);
        // Observation needs a connection, so it is refused before SubscribeAsync connects.
        Assert.Contains("Connect first", await host.RunAsync("strategy observe Momentum"));

        await AnalysisJobTests.SubscribeAsync(host, "TTE");
        // The pattern below requires at least one recorded event, so the session runs for two
        // seconds before observing.
        await Task.Delay(TimeSpan.FromSeconds(2));
        var csv = Path.Combine(host.DataRoot, "observation.csv");
        var text = await host.RunAsync($"strategy observe Momentum csv={csv}");
        Assert.Matches(@"Observed Momentum \(committed-signal-component-freshness-v3\) over [1-9]\d* event\(s\) for DU", text);
        Assert.StartsWith("session,account,strategy,event_index", File.ReadLines(csv).First());
        Assert.Contains("No strategy profile named Other", await host.RunAsync("strategy observe Other"));
    }

    [Fact]
    public async Task Audio_cues_are_printed_for_price_speech_and_workspace_sounds()
    {
        await using var host = HostFixture.Start();
        // The entry cue can be tested before any connection.
        Assert.Contains("audio: TestSound wav/ENGAGED.wav volume 100", await host.RunAsync("audio test entry"));
        await AnalysisJobTests.SubscribeAsync(host, "AAPL");
        Assert.Contains("Audio on", await host.RunAsync("audio on"));
        Assert.Contains("AAPL: voice RealTime.", await host.RunAsync("audio voice AAPL realtime"));
        Assert.Contains("No instrument MSFT", await host.RunAsync("audio voice MSFT realtime"));

        await PrintedAsync(host, "audio: Speech AAPL \"");
        // The spoken price is in French words; only its leading words are matched.
        Assert.Matches("audio: Speech AAPL \"deux cent [^\"]+\" volume 100", host.Printed);

        // The trading ledger (the order area's) sounds a round trip: its entry, then its exit.
        var aapl = host.Workstation.Runtime.Snapshot().First(state => state.Instrument.Symbol == "AAPL").Instrument;
        // Each fill is 10 shares on account DU1 for the subscribed AAPL instrument, at the given
        // side, price and broker time.
        ObservedExecution Fill(string id, string side, decimal price, string time) => new(new BrokerExecution
        {
            ExecutionId = id, Account = "DU1", Instrument = aapl, Side = side, Quantity = 10, Price = price, BrokerTime = time
        }, null, false);
        var fills = new List<ObservedExecution> { Fill("e1", "BOT", 200m, "20261214-10:00:00") };
        // The collection expression copies fills into a new array on every call, so the exit fill
        // added later appears in the next snapshot.
        host.Workstation.TradeCueLedger = () => new TradingLedgerSnapshot { Account = "DU1", Executions = [.. fills] };
        await PrintedAsync(host, "audio: TradeEntry AAPL wav/ENGAGED.wav");
        fills.Add(Fill("e2", "SLD", 190m, "20261214-10:05:00"));
        // Bought at 200 and sold at 190 for 10 shares, the round trip loses 100, so the exit cue
        // is the loss sound.
        await PrintedAsync(host, "audio: TradeExitLoss AAPL wav/LOSS.wav");
    }

    /// <summary>
    /// Polls host.Printed every 200 ms for up to 30 seconds and then asserts, so a missing line
    /// fails showing the text sought.
    /// </summary>
    private static async Task PrintedAsync(HostFixture host, string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!host.Printed.Contains(text) && DateTime.UtcNow < deadline) await Task.Delay(200);
        Assert.Contains(text, host.Printed);
    }

    [Fact]
    public async Task Session_plan_tasks_run_now_and_from_the_background_scheduler()
    {
        await using var host = HostFixture.Start();
        // The reminder time is three seconds ahead, written as Paris wall time in HH:mm:ss.
        var paris = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow.AddSeconds(3), TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"));
        Assert.Contains("Added soon: Notification", await host.RunAsync($"plan add soon Notification {paris:HH:mm:ss} message=Check the open"));
        // An ApplyPreset task without a preset is refused when added.
        Assert.Contains("Select a preset.", await host.RunAsync("plan add p ApplyPreset 09:00"));

        await PrintedAsync(host, "Reminder soon: Check the open");
        // The run list records the background run under its name and a day key.
        Assert.Matches(@"soon \(soon:\d{4}-\d\d-\d\d\): Completed\. Reminder shown\.", await host.RunUntilAsync("plan runs", text => text.Contains("Completed")));

        var tte = await AnalysisJobTests.SubscribeAsync(host, "TTE");
        var saved = await host.RunAsync("plan save-preset Morning");
        // The preset id is the 32 lower-case hex characters printed after Saved preset.
        var preset = System.Text.RegularExpressions.Regex.Match(saved, "Saved preset ([0-9a-f]{32})").Groups[1].Value;
        await host.RunAsync($"plan add morning ApplyPreset 08:00 preset={preset}");
        // A preset waits for the broker operations: the subscription queues its previous session's daily bar.
        Assert.Contains("Completed. Preset Morning applied: 1 instrument(s).", await host.RunUntilAsync("plan run morning", text => text.Contains("Completed.")));
        await host.RunAsync($"plan add exit CloseBracket 17:25 key={tte.StableKey} intent=i-1 account=DU123 ack");
        var close = await host.RunAsync("plan run exit");
        // DU123 is not among the accounts IB reports, so the bracket close fails.
        Assert.Contains("Failed. Select an account reported by IB.", close);
        Assert.Contains("Removed exit.", await host.RunAsync("plan remove exit"));
        Assert.DoesNotContain("exit:", await host.RunAsync("plan list"));
    }
}
