/*
 * Tests that drive the program's start-up code and Workstation commands against an HTTP server
 * started in-process for each test, under a fresh temporary data directory. InitializeAsync starts
 * the server in a subfolder of that directory and builds an HttpClient on the handler the server
 * creates, and DisposeAsync tears both down before deleting the directory. The first two tests
 * call Program's static helpers directly: the licence gate with incomplete settings, and the
 * update flow for an installed 1.0.0 against a signed 1.1.0 release. The last two run a
 * Workstation through HostFixture with a memory credential store, checking that market data,
 * settings and trades reach the cloud and can be read back by a second registered credential.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Application.Commercial;
using DorneRa.Commercial;
using DorneRa.Domain;
using DorneRa.Persistence;
using DorneRa.Host;
using DorneRa.Tests.Commercial;
using HttpStandIn;
using Velopack.Locators;

namespace DorneRa.Tests.Host;

/// <summary>
/// The start's licence gate and update command, then the cloud commands behind the gate
/// with a credential the test places, all against the HTTP stand-in in-process.
/// </summary>
public sealed class CloudJobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, which holds
    /// the server's files, the gate and update data and any export.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("dornera-cloud-job-").FullName;
    /// <summary>
    /// Both are set in InitializeAsync, which xUnit runs before each test, hence the null-forgiving
    /// initialisers.
    /// </summary>
    private HttpStandInServer _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _server = await HttpStandInServer.StartAsync(Path.Combine(_data, "stand-in"));
        _http = new HttpClient(_server.CreateTrustingHandler());
    }

    public async Task DisposeAsync()
    {
        // The client goes before the server, and the directory goes last because the server keeps
        // its files inside it.
        _http.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }

    [Fact]
    public async Task The_gate_reports_its_configuration_message_and_activate_pair_and_update_say_why_they_are_refused()
    {
        // Only the vendor API address is given, with no entitlement issuer or audience, so
        // evaluation ends in Failed with the configuration message below.
        var settings = new HostSettings { VendorApiBaseUri = _server.BaseUri };
        var gate = Program.CreateGate(settings, _http, _data);
        var snapshot = await gate.EvaluateAsync();
        Assert.Equal(CommercialGateState.Failed, snapshot.State);
        Assert.Equal("Commercial enforcement requires the entitlement issuer and audience.", snapshot.Message);
        Assert.False(gate.IsApplicationAllowed);

        var output = new StringWriter();
        var shell = new CommandShell(output);
        Program.RegisterGateCommands(shell, gate, Program.CreateUpdates(settings, _http), _data, output);
        // RunAsync returns true while the shell should keep running; each of these commands prints
        // one line and continues, while quit at the end returns false.
        foreach (var command in new[] { "status", "activate", "pair", "update" }) Assert.True(await shell.RunAsync(command));
        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // status, activate and pair all print the same refusal, taken from the gate's message;
        // lines[..3] selects exactly those three lines.
        Assert.Equal(Enumerable.Repeat($"Licence: Failed. {snapshot.Message}", 3), lines[..3]);
        // Without an update feed address the update command reports Disabled instead of checking.
        Assert.StartsWith("Update: Disabled. Updates are off", lines[3]);
        Assert.False(gate.IsApplicationAllowed);
        Assert.False(await shell.RunAsync("quit"));
    }

    [Fact]
    public async Task An_installed_copy_checks_downloads_and_applies_the_signed_update_and_the_next_start_reports_it()
    {
        // The update signature key is made here; it has nothing to do with the licence check.
        using var key = RSA.Create(2048);
        // Publishes release 1.1.0 signed with the key into the server's files; the manifest's
        // envelope becomes visible only once writeEnvelopeAsync has written it.
        var (manifest, writeEnvelopeAsync) = await UpdateCheckTests.PublishReleaseAsync(Path.Combine(_data, "stand-in"), _server.BaseUri, key);
        await writeEnvelopeAsync(manifest);
        var settings = new HostSettings
        {
            UpdateFeedUri = new Uri(_server.BaseUri, "updates/"), UpdateRuntimeIdentifier = "linux-x64",
            UpdatePublicKeysById = new() { ["release-2026"] = key.ExportSubjectPublicKeyInfoPem() },
        };
        // An installed 1.0.0; /bin/true stands in for Velopack's Update program, which applies the
        // package once DorneRa has exited.
        var install = Directory.CreateDirectory(Path.Combine(_data, "install")).FullName;
        var locator = new TestVelopackLocator("DorneRa", "1.0.0", Directory.CreateDirectory(Path.Combine(install, "packages")).FullName,
            install, install, "/bin/true", "linux-x64-stable");
        var output = new StringWriter();
        var shell = new CommandShell(output);
        // Only the update command is registered here, with no licence gate in front of it.
        Program.RegisterUpdateCommand(shell, Program.CreateUpdates(settings, _http, locator), _data, output, () => true);

        // Applying before anything has been downloaded fails, as the first line asserts; the
        // check, download and second apply then follow in the order the updater needs.
        await shell.RunAsync("update apply");
        await shell.RunAsync("update");
        await shell.RunAsync("update download");
        await shell.RunAsync("update apply");
        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("update failed: No verified downloaded update is ready to apply.", lines[0]);
        Assert.StartsWith("Update: Available. DorneRa 1.1.0 is ready to download. Installed: 1.0.0. Offered: 1.1.0", lines[1]);
        Assert.StartsWith("Update: ReadyToApply.", lines[2]);
        Assert.StartsWith("Update: Applying. DorneRa will restart to apply the update.", lines[3]);

        // The next start finds the receipt of the update it was restarted for.
        output = new StringWriter();
        // The receipt under the data root records the attempt for 1.1.0, so reporting with that
        // version prints the success line and consumes the receipt, after which Read returns null.
        Program.ReportUpdateAttempt(Program.UpdateReceipts(_data), "1.1.0", output);
        Assert.StartsWith("Updated to 1.1.0", output.ToString());
        Assert.Null(Program.UpdateReceipts(_data).Read());
    }

    /// <summary>The Workstation behind the gate, its cloud at the stand-in, with the test's credential store.</summary>
    private HostFixture Workstation(MemoryCredentialStore credentials)
    {
        // No TWS server is started; the Workstation's credentials and HTTP client are replaced
        // after construction so the cloud calls reach the in-process server.
        var host = HostFixture.Start(withTws: false, settings: new HostSettings { VendorApiBaseUri = _server.BaseUri });
        host.Workstation.Credentials = credentials;
        host.Workstation.CloudHttp = _http;
        return host;
    }

    [Fact]
    public async Task Recorded_market_data_is_sent_listed_replayed_restored_exported_and_removed_in_the_cloud()
    {
        var credentials = new MemoryCredentialStore();
        await using var host = Workstation(credentials);
        // With the store still unregistered, the sync refuses before sending anything.
        Assert.Contains("cloud-sync failed: The cloud needs an activated installation", await host.RunAsync("cloud-sync"));

        // Three five-second bars of one contract, recorded in the program's day archive a minute ago.
        var start = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 5 * 5 - 60);
        // start is now rounded down to a multiple of five seconds, then moved back a minute: for
        // now = 1000003 s it is 999940 s. The bars sit at start, +5 and +10, each received five
        // seconds after its own timestamp, with opens of 500, 501 and 502.
        await host.Workstation.Archive.AppendBatchAsync([.. Enumerable.Range(0, 3).Select(i => MarketDataArchiveRecord.FromRealtimeBar(new RealtimeBarSnapshot
        {
            InstrumentKey = "IB:756733", Source = MarketTradeSource.Last, PricePolicyVersion = TradePricePolicy.Version,
            TimestampUtc = start.AddSeconds(5 * i), Open = 500 + i, High = 501 + i, Low = 499 + i, Close = 500.5m + i, Wap = 500.25m + i, Volume = 100, TradeCount = 10,
        }) with { ReceivedAtUtc = start.AddSeconds(5 * i + 5) })]);
        // A session bar of the day before, as `connect` backfills it: a day file with no rows to send,
        // which the sync passes over.
        await host.Workstation.Archive.AppendHistoricalBarAsync(new HistoricalBarSnapshot
            { InstrumentKey = "IB:756733", TimestampUtc = start.AddDays(-1), BarSize = "1 min", Open = 500, High = 501, Low = 499, Close = 500.5m });
        // The registered state is copied into the same store instance the host already holds, so
        // the next command sees an activated installation.
        credentials.State = MemoryCredentialStore.Registered().State;
        var day = $"{start.UtcDateTime:yyyy-MM-dd}";
        var export = Path.Combine(_data, "day.ndjson");

        // The sync now succeeds and sends the three bars of start's UTC day.
        Assert.Contains("rows confirmed", await host.RunAsync("cloud-sync"));
        Assert.EndsWith(": 3 events", (await host.RunAsync($"cloud-storage {day} {day}")).Split('\n').Single(line => line.Contains($"{day} conId 756733 STREAM")).TrimEnd());
        Assert.Contains(": 3 events, last #", (await host.RunAsync($"cloud-recordings {day} {day}")).Split('\n').Single(line => line.Contains("conId 756733 STREAM")));
        Assert.EndsWith("1 Instrument, 3 RealtimeBar.", (await host.RunAsync($"cloud-replay {day} 756733")).TrimEnd());
        Assert.StartsWith($"Exported 3 events of {day}", await host.RunAsync($"cloud-storage export {day} {export}"));
        // The export holds one line more than the three events it reports.
        Assert.Equal(4, File.ReadLines(export).Count());
        // The window from start to start+15 s covers all three bars, at offsets 0, 5 and 10 s.
        Assert.StartsWith("Restored 3 bar events for IB:756733; covered: ", await host.RunAsync($"cloud-restore 756733 {start:O} {start.AddSeconds(15):O}"));
        Assert.Contains($"events of {day} from the cloud.", await host.RunAsync($"cloud-storage remove {day}"));
        // After removal the same day reports no events.
        Assert.Contains(": 0 events", await host.RunAsync($"cloud-storage {day} {day}"));
    }

    [Fact]
    public async Task Presets_connections_session_desk_and_trades_are_kept_in_step_with_the_account_cloud()
    {
        await using var host = Workstation(MemoryCredentialStore.Registered());
        var options = new CommercialApiOptions { BaseUri = _server.BaseUri };
        // A second registered credential acts as another installation of the same account, used to
        // write and read what the host sees.
        var other = MemoryCredentialStore.Registered();
        var preset = new WorkspacePreset { Id = "morning.desk", Name = "Morning desk", SavedAtUtc = DateTimeOffset.UtcNow,
            Instruments = [ResolvedInstrument.CreateLookupSeed("SPY")] };
        // The preset is stored in camelCase JSON at version 0, so the host's first listing finds
        // it.
        await new WorkspacePresetsApiClient(_http, options, other).PutAsync(preset.Id, preset.Name,
            JsonSerializer.SerializeToElement(preset, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), 0);

        Assert.Contains("Morning desk (morning.desk): 1 instruments", await host.RunAsync("cloud-presets"));
        var settings = Path.Combine(host.DataRoot, "momentum.json");
        await File.WriteAllTextAsync(settings, JsonSerializer.Serialize(new StrategyProfileSettings("Momentum", new BacktestConfiguration
        {
            Strategy = BacktestStrategy.AutoTrade, ExecutionModel = BacktestExecutionModel.NextQuoteSizeV1,
            AutoTrade = new AutoTradeConfiguration { EnabledInstrumentKeys = ["IB:1001"] }
        }, new TradingRiskPolicy())));
        Assert.Contains("Saved Momentum", await host.RunAsync($"strategy save Momentum {settings}"));
        Assert.Contains("1 strategy profiles in step with the cloud.", await host.RunAsync("cloud-profiles"));
        // The profile saved on the host is the only one the other installation lists after the
        // sync.
        Assert.Equal("Momentum", Assert.Single((await new StrategyProfilesApiClient(_http, options, other).ListAsync())!).Name);
        Assert.Contains("Gateway: 127.0.0.1:4002 client 7", await host.RunAsync("cloud-connections add Gateway 127.0.0.1 4002 7"));
        Assert.StartsWith("Connection: 127.0.0.1:7496 client ", await host.RunAsync("cloud-connection publish"));
        Assert.Equal($"Session plan executor: {Environment.MachineName} (this computer).", (await host.RunAsync("cloud-desk designate")).TrimEnd());
        // A real-account execution journaled after the trade sync started is sent on the next pass.
        await new SqliteTradingStore(Path.Combine(host.DataRoot, "trading.sqlite")).AppendAsync(new TradingEvent
        {
            Id = "exec-1", Kind = TradingEventKind.Execution, Account = "U1234567", ReceivedAtUtc = DateTimeOffset.UtcNow,
            Execution = new BrokerExecution { ExecutionId = "0001.01", Account = "U1234567", Instrument = ResolvedInstrument.CreateLookupSeed("SPY") with { ConId = 756733 },
                Side = "BOT", Quantity = 10, Price = 500.25m, OrderId = 1, ClientId = 1 },
        });
        // Exactly the one execution appended above is confirmed by this pass.
        Assert.StartsWith("Trade sync: 1 observations confirmed", await host.RunAsync("cloud-trades"));

        // The other installation of the account reads what this one published.
        async Task<string> DocumentAsync(CloudSettingsResource resource) =>
            (await new CommercialSettingsApiClient(_http, options, other, false, resource).FetchAsync())!.Document.GetRawText();
        Assert.Contains("\"name\":\"Gateway\",\"host\":\"127.0.0.1\",\"port\":4002", await DocumentAsync(CloudSettingsResource.ConnectionCatalog));
        Assert.Contains("\"default\":{\"profileId\":null,\"host\":\"127.0.0.1\",\"port\":7496", await DocumentAsync(CloudSettingsResource.ConnectionSelection));
        Assert.Contains($"\"machineName\":\"{Environment.MachineName}\"", await DocumentAsync(CloudSettingsResource.SessionDesk));

        // A trade sync stopped and then disposed, as `await using` does after a stop, ends without a throw.
        var trades = new TradeJournalSync(_http, _server.BaseUri, other, new SqliteTradingStore(Path.Combine(host.DataRoot, "other-trading.sqlite")),
            Path.Combine(host.DataRoot, "other-trade-sync.json"));
        // A sync on its own store and state file is started, stopped without uploading, then
        // disposed; the test passes only if none of the three steps throws.
        await trades.StartAsync();
        await trades.StopAsync(uploadPending: false);
        await trades.DisposeAsync();
    }
}
