using System.IO.Compression;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Tests.Host;

/// <summary>The backup, storage, recording, equity, backtest and legacy jobs through the start's shell.</summary>
public sealed class RecordingJobTests : IDisposable
{
    /// <summary>Backups, copies and exports go outside the data folder.</summary>
    private readonly string _outside = Directory.CreateTempSubdirectory("dornera-out-").FullName;

    /// <summary>
    /// xUnit creates a class instance for each test, so each test gets its own outside folder, and
    /// that folder is deleted with everything in it when the test ends.
    /// </summary>
    public void Dispose() => Directory.Delete(_outside, true);

    /// <summary>
    /// Only builds the path; the command that receives it creates the file or directory.
    /// </summary>
    private string Elsewhere(string name) => Path.Combine(_outside, name);

    [Fact]
    public async Task The_day_file_recorded_from_the_broker_is_inspected_read_copied_covered_recovered_into_and_compacted()
    {
        await using var host = HostFixture.Start();
        var workspace = host.Workstation.Workspace;
        await workspace.ConnectAsync(host.Workstation.SessionOptions);
        // Takes the first stock among the search results, so another security type listed for the
        // same symbol is skipped.
        var aapl = await workspace.ResolveAsync((await workspace.SearchAsync("AAPL")).First(item => item.SecurityType == "STK"));
        await workspace.SubscribeAsync(aapl);
        // Counts printed lines that contain a quote event, which is how the tests measure what a
        // read returned.
        static int Quotes(string text) => text.Split('\n').Count(line => line.Contains(" Quote "));

        // Recording begins only after the subscription, so the read is repeated until at least one
        // quote has reached the day file.
        var read = await host.RunUntilAsync($"recording-read today 1000 {aapl.StableKey}", text => Quotes(text) > 0);
        Assert.Contains("Instrument", read);
        Assert.Contains("Market recording", await host.RunAsync("recording-inspect today"));
        var copy = Elsewhere("copy");
        // The copy command prints the file it wrote, and the next lines rely on that name.
        Assert.Contains("0001.sqlite", await host.RunAsync($"recording-copy {copy} today"));
        var recording = Path.Combine(copy, "0001.sqlite");
        Assert.Contains("Verified recording copy", await host.RunAsync($"recording-copy-check {copy}"));
        // The broker goes on recording into the day file after the copy was taken.
        var copied = Quotes(await host.RunAsync($"recording-read {recording} 1000 {aapl.StableKey}"));
        // Waits until the day file holds more quotes than the copy, so the append below has events
        // to recover.
        await host.RunUntilAsync($"recording-read today 1000 {aapl.StableKey}", text => Quotes(text) > copied);
        await workspace.DisconnectAsync();

        // The first coverage run does the check itself, so it must not report an earlier
        // verification; the second run on the same file must report one.
        var coverage = await host.RunAsync($"recording-coverage {recording}");
        Assert.Contains($"AAPL ({aapl.StableKey})", coverage);
        Assert.DoesNotContain("verified earlier", coverage);
        Assert.Contains("verified earlier", await host.RunAsync($"recording-coverage {recording}"));

        // What the copy misses is recovered from the day file; the copy's manifest then refuses it.
        Assert.Matches("[1-9][0-9,]* events appended", await host.RunAsync($"recording-append {recording} today {aapl.StableKey}"));
        // The append changed the copy's bytes after its manifest was written, so the check now
        // fails.
        Assert.Contains("failed: Recording bytes differ", await host.RunAsync($"recording-copy-check {copy}"));
        // This key has no instrument definition in the day file, so the append refuses it.
        Assert.Contains("has no instrument definition", await host.RunAsync($"recording-append {recording} today IB:0"));
        Assert.Contains("Compacted", await host.RunAsync($"recording-compact {recording}"));
    }

    [Fact]
    public async Task A_backup_is_written_verified_held_in_a_receipt_restored_and_a_changed_receipt_refuses_restore()
    {
        await using var host = HostFixture.Start(withTws: false);
        // Splits on spaces and colons and takes the second token, which is the receipt id in the
        // printed line.
        string Id(string text) => text.Split(' ', ':')[1];
        // The archive records a bar received now: its journal event goes to today's file, the bar
        // itself to the file of its own, earlier day, whose journal stays empty.
        var now = DateTimeOffset.UtcNow;
        await host.Workstation.Archive.AppendBatchAsync([MarketDataArchiveRecord.FromRealtimeBar(new RealtimeBarSnapshot
        {
            InstrumentKey = "IB:1", TimestampUtc = now.AddDays(-2), Open = 10.5m, High = 11m, Low = 10m, Close = 10.75m, Wap = 10.6m, Volume = 300, TradeCount = 12
        }) with { ReceivedAtUtc = now }]);
        // Exactly two day files: today's file for the journal event and the bar's own day file.
        Assert.Equal(2, Directory.GetFiles(host.Workstation.MarketRecordingDirectory, "*.sqlite").Length);
        var bundle = Elsewhere("backup-1");
        var written = await host.RunAsync($"backup {bundle}");
        Assert.Contains("Verified workstation backup: " + bundle, written);
        Assert.Matches("[1-9][0-9]* replay events", written);
        // Writing a second backup into an existing bundle directory is refused.
        Assert.Contains("failed: Choose a new backup directory", await host.RunAsync($"backup {bundle}"));

        // Deleting a bundle holds it in a receipt instead of erasing it: the directory is gone,
        // and the receipt reports it as intact.
        var held = await host.RunAsync($"backup-delete {bundle}");
        Assert.Contains("Intact", held);
        Assert.False(Directory.Exists(bundle));
        // A restore puts the verified copy back. The choice is then no longer offered, so the
        // second restore fails, and finalizing closes the receipt.
        Assert.Contains("verified copy at " + bundle, await host.RunAsync($"backup-restore {Id(held)}"));
        Assert.True(File.Exists(Path.Combine(bundle, WorkstationBundleStore.ManifestName)));
        Assert.Contains("failed: This recovery choice is not offered", await host.RunAsync($"backup-restore {Id(held)}"));
        Assert.Contains("FinalizeReceipt done", await host.RunAsync($"backup-finalize {Id(held)}"));

        // A held file that changed can no longer be restored; only the deletion can be finished.
        held = await host.RunAsync($"backup-delete {bundle}");
        // One space appended to the staged workspace file changes its bytes, so the receipt
        // becomes partial and offers only to finish the deletion.
        await File.AppendAllTextAsync(Path.Combine(host.DataRoot, "backup-recovery", Id(held), "staged", "workspace.json"), " ");
        Assert.Contains("Partial", await host.RunAsync($"backup-receipt {Id(held)}"));
        Assert.Contains("failed: This recovery choice is not offered", await host.RunAsync($"backup-restore {Id(held)}"));
        Assert.Contains("FinishDeletion done", await host.RunAsync($"backup-finish {Id(held)}"));
        Assert.False(Directory.Exists(bundle));
    }

    [Fact]
    public async Task The_session_plans_backup_task_writes_its_bundle_only_under_a_running_claim()
    {
        await using var host = HostFixture.Start(withTws: false);
        // The backup target is the outside folder; the destination under it is derived from each
        // occurrence.
        var task = new SessionTaskDefinition
        {
            Id = "backup", Name = "Nightly backup", Action = SessionTaskAction.BackupWorkstation, BackupTarget = new WorkstationBackupTarget(_outside)
        };
        var now = DateTimeOffset.UtcNow;
        // Each call builds a new Running occurrence for today with the given id, carrying the task
        // as its backup task.
        SessionOccurrence Occurrence(string id) => new(id, task.Id, task.Name, DateOnly.FromDateTime(now.UtcDateTime), now, SessionRunState.Running, "", now) { BackupTask = task };
        // Opened on the same database file the workstation uses, so a claim made here is one the
        // backup action can find.
        var plans = new SqliteSessionPlanStore(Path.Combine(host.DataRoot, "session-desk.sqlite"));
        Assert.True(await plans.TryClaimAsync(Occurrence("backup:1")));

        // Only backup:1 was claimed. Its bundle lands at the destination computed from the
        // occurrence and includes the session desk database.
        var result = await host.Workstation.WorkstationBackupAction!(task, Occurrence("backup:1"), default);
        Assert.Equal(ScheduledWorkstationBackup.Destination(Occurrence("backup:1")), result.Backup?.Directory);
        Assert.True(File.Exists(Path.Combine(result.Backup!.Directory, "databases", "session-desk.sqlite")));
        // backup:2 was never claimed, so the action throws instead of writing a bundle.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Workstation.WorkstationBackupAction!(task, Occurrence("backup:2"), default));
    }

    [Fact]
    public async Task The_inventory_lists_the_data_folder_and_a_queued_cleanup_runs_at_the_next_start_sparing_protected_files()
    {
        await using var host = HostFixture.Start(withTws: false);
        // A 4096-byte file dated three days back, which the inventory lists as a query cache file
        // it may delete.
        var old = Path.Combine(host.DataRoot, "cache", "old-query.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        await File.WriteAllBytesAsync(old, new byte[4096]);
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));

        var listed = (await host.RunAsync("storage")).Split('\n').Single(line => line.StartsWith("cache/old-query.bin  QueryCache"));
        Assert.EndsWith("upload NotApplicable  deletable", listed);
        // The clean command only queues the selection, so the file is still there afterwards.
        Assert.Contains("1 fichiers", await host.RunAsync("storage-clean cache/old-query.bin"));
        Assert.True(File.Exists(old));
        // The queued plan itself is a settings file, which is never deleted.
        Assert.Contains("cloud/storage-cleanup.json  Other  -", await host.RunAsync("storage"));
        Assert.Contains("failed: La sélection a changé ou contient un fichier protégé", await host.RunAsync("storage-clean cloud/storage-cleanup.json"));

        var output = new StringWriter();
        // A second Workstation on the same data root runs the queued cleanup when it starts and
        // reports one deleted file. It prints to its own writer and is disposed before the host
        // runs storage again.
        await using (var next = new DorneRa.Host.Workstation(host.DataRoot, host.Workstation.Settings, output))
            Assert.Equal(1, next.StartupCleanup?.DeletedFiles);
        Assert.False(File.Exists(old));
        // The host's inventory then reports that last cleanup.
        Assert.Contains("Dernier nettoyage : 1 fichiers supprimés", await host.RunAsync("storage"));
    }

    [Fact]
    public async Task The_equity_curve_and_drawdown_come_from_the_recorded_journals_and_an_edited_export_is_refused()
    {
        await using var host = HostFixture.Start(withTws: false);
        var at = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        var portfolio = new SqlitePortfolioStore(Path.Combine(host.DataRoot, "portfolio.sqlite"));
        var number = 0;
        // Numbers the ids p1, p2 and so on, and parses the raw value with the invariant culture; a
        // non-numeric value such as "true" leaves Number null.
        PortfolioEvent Event(PortfolioEventKind kind, int minute, string? key = null, string raw = "", string currency = "EUR") => new()
        {
            Id = "p" + ++number, Kind = kind, Account = "DU123", Connection = "127.0.0.1:7497/1", Generation = "g1", ReceivedAtUtc = at.AddMinutes(minute),
            Value = key is null ? null : new AccountValue { Key = key, RawValue = raw, Currency = currency, Number = decimal.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null, ReceivedAtUtc = at.AddMinutes(minute) }
        };
        // Net liquidation goes 10000, 10500, 9975, 10100. The change is 10100 − 10000 = 100. The
        // peak of 10500 falling to 9975 gives a drawdown of 525, which is 525 / 10500 = 5 %.
        foreach (var item in new[]
        {
            Event(PortfolioEventKind.SnapshotStarted, 0), Event(PortfolioEventKind.AccountValue, 0, "AccountReady", "true", ""),
            Event(PortfolioEventKind.AccountValue, 0, "NetLiquidation", "10000"), Event(PortfolioEventKind.ValuesComplete, 0),
            Event(PortfolioEventKind.PositionsComplete, 0), Event(PortfolioEventKind.AccountValue, 1, "NetLiquidation", "10500"),
            Event(PortfolioEventKind.AccountValue, 2, "NetLiquidation", "9975"), Event(PortfolioEventKind.AccountValue, 3, "NetLiquidation", "10100")
        }) await portfolio.AppendAsync(item);
        // One trading event besides the eight portfolio events, which gives the "from 9 events" in
        // the report.
        await new SqliteTradingStore(Path.Combine(host.DataRoot, "trading.sqlite")).AppendAsync(new TradingEvent
        {
            Id = "t1", Kind = TradingEventKind.SnapshotStarted, Account = "DU123", Connection = "127.0.0.1:7497/1", Generation = "t1", ReceivedAtUtc = at
        });

        Assert.Contains("Portfolio recording", await host.RunAsync($"recording-inspect {host.DataRoot}/portfolio.sqlite"));
        var equity = await host.RunAsync("equity DU123 127.0.0.1:7497/1");
        Assert.Contains("4 NetLiquidation observations from 9 events", equity);
        Assert.Contains("10000 → 10100 (change 100), maximum drawdown 525 (5 %)", equity);
        var export = Elsewhere("performance.json");
        Assert.Contains("Exported 4 equity points", await host.RunAsync($"equity-export {export} DU123 127.0.0.1:7497/1"));
        Assert.Contains("maximum drawdown 525 (5 %)", await host.RunAsync($"equity-verify {export}"));
        Assert.Contains("Exported 4 equity points", await host.RunAsync($"equity-export {Elsewhere("points.csv")} DU123 127.0.0.1:7497/1"));
        // An export destination inside the data root is refused.
        Assert.Contains("failed: Choose an export destination outside", await host.RunAsync($"equity-export {host.DataRoot}/p.json DU123 127.0.0.1:7497/1"));

        // Replacing 9975 with 9000 changes the trough, and so the drawdown, so the fingerprint
        // check refuses the file.
        await File.WriteAllTextAsync(export, (await File.ReadAllTextAsync(export)).Replace("9975", "9000"));
        Assert.Contains("failed: Equity report fingerprint or derived results differ", await host.RunAsync($"equity-verify {export}"));
    }

    [Fact]
    public async Task Equity_reads_the_portfolio_journal_of_two_account_snapshots_with_their_reconciliation()
    {
        await using var host = HostFixture.Start();
        await host.RunAsync("connect");
        var session = host.Workstation.BrokerClient.Snapshot;
        // Selecting the account twice records two account snapshots; the journal must reconcile
        // the second against the first.
        await host.RunAsync($"account {session.ManagedAccounts}");
        await host.RunAsync($"account {session.ManagedAccounts}");
        static int Count(string text, string kind) => text.Split('\n').Count(line => line.Contains(kind));

        // The second snapshot is reconciled against the first, and the broker's P&L follows each.
        var journal = await host.RunUntilAsync($"recording-read {host.DataRoot}/portfolio.sqlite 1000", text => Count(text, " BrokerPnl ") >= 2);
        Assert.Equal(1, Count(journal, " Reconciliation "));
        // The connection is named as host:port/client:id; segments 1 and 3 must both appear in the
        // equity output.
        var equity = await host.RunAsync($"equity {session.ManagedAccounts} {session.Host}:{session.Port}/client:{session.ClientId}");
        Assert.Contains("Segment 1 ", equity);
        Assert.Contains("Segment 3 ", equity);
    }

    [Fact]
    public async Task A_saved_backtest_is_listed_and_opened_only_while_its_result_matches_its_fingerprint()
    {
        await using var host = HostFixture.Start(withTws: false);
        var run = new BacktestRunDocument
        {
            RunId = Guid.NewGuid(), CreatedAtUtc = DateTimeOffset.UtcNow, ProductVersion = "test", InputIdentity = "market/2026-03-02",
            Result = new BacktestResult(new BacktestConfiguration(), 10250m, 250m, 0m, 80m, 0m, "Completed study.", [], [], [])
            {
                Study = new BacktestStudyProgress { Phase = BacktestStudyPhase.Completed }
            }
        };
        var file = Elsewhere("run.json");
        // Written with the comparison's JSON options, the same options the save reads with.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(run, BacktestRunComparison.JsonOptions));
        var id = run.RunId.ToString("N");

        Assert.Contains($"Saved run {id}", await host.RunAsync($"backtest-save {file}"));
        // Saving the same run a second time fails.
        Assert.Contains("failed:", await host.RunAsync($"backtest-save {file}"));
        Assert.Contains($"{id}  ", await host.RunAsync("backtests"));
        Assert.Contains("equity 10250, realized 250", await host.RunAsync($"backtest-open {id}"));

        // One appended space makes the saved result differ from its fingerprint, so opening it
        // fails.
        await File.AppendAllTextAsync(Path.Combine(host.DataRoot, WorkstationBundleStore.BacktestFolder, id, "result.json"), " ");
        Assert.Contains("failed: Saved result changed or is incomplete", await host.RunAsync($"backtest-open {id}"));
    }

    [Fact]
    public async Task A_run_whose_signal_method_the_library_would_not_list_is_refused_at_save()
    {
        await using var host = HostFixture.Start(withTws: false);
        var run = new BacktestRunDocument
        {
            RunId = Guid.NewGuid(), CreatedAtUtc = DateTimeOffset.UtcNow, ProductVersion = "test", InputIdentity = "market/2026-03-02",
            Result = new BacktestResult(new BacktestConfiguration { Strategy = BacktestStrategy.AutoTrade }, 10250m, 250m, 0m, 80m, 0m, "Completed study.", [], [], [])
            {
                Study = new BacktestStudyProgress { Phase = BacktestStudyPhase.Completed }
            }
        };
        var file = Elsewhere("autotrade.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(run, BacktestRunComparison.JsonOptions));

        // The AutoTrade strategy with an otherwise default configuration is refused, and nothing
        // is saved.
        Assert.Contains("failed: AutoTrade v2 run has an incompatible signal method", await host.RunAsync($"backtest-save {file}"));
        Assert.Contains("0 saved runs", await host.RunAsync("backtests"));
    }

    [Fact]
    public async Task A_legacy_contracts_file_is_imported_converted_into_a_preset_and_the_current_parameters_exported()
    {
        await using var host = HostFixture.Start(withTws: false);
        var file = Elsewhere("contracts.xml.zip");
        // The file is GZip-compressed XML despite its .zip name.
        await using (var gzip = new GZipStream(File.Create(file), CompressionMode.Compress))
            await gzip.WriteAsync(Encoding.UTF8.GetBytes(Persistence.LegacyAndLayoutTests.ContractsXml));

        // The same file imported as a Parameters export is refused, because it holds Contracts
        // rows.
        Assert.Contains("failed: This file is not a Parameters export", await host.RunAsync($"legacy-import {file} parameters"));
        var imported = await host.RunAsync($"legacy-import {file} contracts");
        // The import id is the fourth word of the printed line, with its trailing colon dropped.
        var id = imported.Split(' ')[3].TrimEnd(':');
        Assert.Contains("Contracts, 2 rows", imported);
        Assert.Contains($"{id}  ", await host.RunAsync("legacy"));
        Assert.Contains("1 selected of 2 rows, 1 left available", await host.RunAsync($"legacy-contracts {id}"));
        Assert.Contains("Saved preset US desk", await host.RunAsync($"legacy-contracts {id} US desk"));

        var export = Elsewhere("parameters.xml.zip");
        Assert.Contains("Parameters rows to " + export, await host.RunAsync($"legacy-export parameters {export}"));
        // Exporting contracts fails because there are no rows it can represent.
        Assert.Contains("Error: No representable rows", await host.RunAsync($"legacy-export contracts {Elsewhere("contracts-out.xml.zip")}"));
    }
}
