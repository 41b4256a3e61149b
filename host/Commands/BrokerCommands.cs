/*
 * Registers the console commands that drive the workstation's quote workspace: the broker session,
 * instrument lookup, watchlist and layout, subscriptions and quotes, bar history and recovery,
 * transactions, trade evidence, rollover and diagnostics. Register starts the workspace's offline
 * load without waiting for it and wraps the shell so that every command here awaits that load
 * before running. A word naming an instrument is matched against the runtime instruments first and
 * the saved watchlist second, by stable key and then by display symbol; contract words become a
 * lookup seed through Seed. Two pieces of state outlive a single command: the latest recovery
 * status per instrument, and the trace switches.
 */
using System.Globalization;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The broker and workspace commands: session, instruments, watchlist and layout,
/// subscriptions and quotes, history and recovery, transactions and trade evidence, rollover and
/// diagnostics. Each parses its words, calls the workstation's workspace service and prints what
/// it returns.
/// </summary>
internal sealed class BrokerCommands(Workstation workstation)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when layout, preset
    /// and evidence files are read through Read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keeps only the newest status per instrument key, ignoring case. The progress handler writes
    /// it and the `recovery` command reads it, both under a lock on the dictionary, so a report
    /// arriving during a listing cannot change it mid-enumeration.
    /// </summary>
    private readonly Dictionary<string, SessionRecoveryStatus> _recoveryStatuses = new(StringComparer.OrdinalIgnoreCase);
    // The diagnostics recording switches as `trace` last set them.
    private DebugWindowSettings _trace = new();

    /// <summary>
    /// These are read through the workstation on every use, so each command sees the workstation's
    /// current service, writer, settings and clock.
    /// </summary>
    private QuoteWorkspaceService Workspace => workstation.Workspace;
    private TextWriter Output => workstation.Output;
    private HostSettings Settings => workstation.Settings;
    private TimeProvider Time => workstation.Time;

    /// <summary>
    /// Hooks the recovery progress handler before starting the offline load, so a report raised
    /// during that load is kept too. Every command goes through AddAfter, so Register returns at
    /// once while the load runs.
    /// </summary>
    public void Register(CommandShell outer)
    {
        // A new report for the same key overwrites the earlier one, so a listing shows each
        // instrument's current stage rather than a history.
        Workspace.SessionRecovery.Progress += status => { lock (_recoveryStatuses) _recoveryStatuses[status.InstrumentKey] = status; };
        // The offline start: the saved watchlist enters the runtime and is filled from the day
        // archive; every command of this area waits for it.
        var opened = Workspace.InitializeAsync();
        // The task is kept, not awaited. A command issued before the load ends waits for it, and
        // if the load fails, every command rethrows that failure when it awaits the task.
        var shell = new AddAfter(outer, opened);

        // The session.
        shell.Add("connect", "connect [HOST] [PORT] [CLIENTID]: open the TWS session (defaults from the settings; without a client id a taken one is retried with the next)", async args =>
        {
            // Only a Disconnected or Faulted session is opened again; in any other state the
            // message is printed and the session is printed unchanged. The client id is retried
            // automatically only when no third word is given: `connect HOST 7497` starts from the
            // settings' client id and may move on, while `connect HOST 7497 5` keeps 5. The port
            // and client id are parsed as invariant integers, so a non-numeric word throws before
            // anything connects.
            if (Workspace.Session.State is not (BrokerConnectionState.Disconnected or BrokerConnectionState.Faulted))
                Output.WriteLine("The session is left as it is; `disconnect` first to change it.");
            else await Workspace.ConnectAsync(workstation.SessionOptions with
            {
                Host = args.Length > 0 ? args[0] : Settings.TwsHost,
                Port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : Settings.TwsPort,
                ClientId = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : Settings.ClientId,
                AutomaticClientId = args.Length < 3,
            });
            // Runs in both branches, so the reply always shows the session as it now stands.
            PrintSession();
        });
        // Prints the state the service reports once the disconnect has completed.
        shell.Add("disconnect", "disconnect: close the TWS session", async _ => { await Workspace.DisconnectAsync(); PrintSession(); });
        shell.Add("session", "session: the TWS session's state, accounts, client id and server time", _ => { PrintSession(); return Task.CompletedTask; });

        // Instruments.
        shell.Add("search", "search TEXT: the instruments TWS finds for the text", async args =>
        {
            // The words are joined with single spaces, so `search crude oil` is sent as one text.
            foreach (var instrument in await Workspace.SearchAsync(string.Join(' ', args))) PrintInstrument(instrument);
        });
        // Seed turns the words into a lookup seed, and ResolveAsync narrows it to a single
        // contract, which is printed.
        shell.Add("resolve", "resolve SYMBOL [TYPE] [EXCHANGE] [CURRENCY] [MONTH]: the one contract these name", async args =>
            PrintInstrument(await Workspace.ResolveAsync(Seed(args))));
        shell.Add("chain", "chain SYMBOL [EXCHANGE] [CURRENCY]: the symbol's future contracts, nearest first", async args =>
        {
            // "FUT" is inserted as the second word, so the remaining words shift into the exchange
            // and currency places: `chain ES CME USD` resolves as Seed(["ES", "FUT", "CME",
            // "USD"]).
            foreach (var instrument in await Workspace.FindFutureChainAsync(Seed([Workstation.Arg(args, 0), "FUT", .. args[1..]]))) PrintInstrument(instrument);
        });

        // Watchlist, layout, dashboard, benchmark, preset, trading desk.
        shell.Add("watchlist", "watchlist [add SYMBOL [TYPE] [EXCHANGE] [CURRENCY] [MONTH] | remove KEY]: the saved instruments", async args =>
        {
            // Loaded before any change, so `add` appends to the stored list and `remove` filters
            // it.
            var watchlist = await Workspace.LoadWatchlistAsync();
            // The added instrument is resolved through TWS and placed at the end of the list.
            if (args.Length > 1 && args[0] == "add")
                await Workspace.SaveWatchlistAsync([.. watchlist, await Workspace.ResolveAsync(Seed(args[1..]))]);
            else if (args.Length > 1 && args[0] == "remove")
                await Workspace.SaveWatchlistAsync(watchlist.Where(item => item != Find(watchlist, args[1])).ToArray());
            // Reloaded after the save, so what prints is what the store holds, not the list built
            // in memory.
            foreach (var instrument in await Workspace.LoadWatchlistAsync()) PrintInstrument(instrument);
        });
        shell.Add("layout", "layout [save FILE]: the workspace layout (kept in workspace-layout.json), or save a layout read from a file", async args =>
        {
            // The file is deserialized with the web options, and a file holding only JSON null
            // throws InvalidDataException before anything is saved.
            if (args.Length > 1 && args[0] == "save") await Workspace.SaveLayoutAsync(Read<WorkspaceLayoutDocument>(args[1]));
            // Read back from the store in every case, so after `save` the summary shows the layout
            // as stored.
            var layout = await Workspace.LoadLayoutAsync();
            Output.WriteLine($"Layout \"{layout.WorkspaceName}\" (schema {layout.SchemaVersion}): theme {layout.Theme}, {layout.Items.Count} cards, " +
                $"{layout.Benchmarks.Count} benchmarks, dashboard of {layout.Dashboard.ColumnCount} columns and {layout.Dashboard.Indicators.Count} indicators, " +
                $"market pulse {(layout.MarketPulse.IsVisible ? "shown" : "hidden")}, market sync every {layout.MarketSyncIntervalSeconds} s, local archives kept {layout.LocalMarketRetentionDays} days.");
        });
        shell.Add("dashboard", "dashboard [columns N]: the dashboard's grid and indicators", async args =>
        {
            var dashboard = (await Workspace.LoadLayoutAsync()).Dashboard;
            // The new column count is saved with the current rollover revision, and the dashboard
            // that SaveDashboardAsync returns replaces the local copy, so the printout shows the
            // saved grid.
            if (args.Length > 1 && args[0] == "columns")
                dashboard = await Workspace.SaveDashboardAsync(dashboard with { ColumnCount = int.Parse(args[1], CultureInfo.InvariantCulture) }, Workspace.RolloverState.Revision);
            Output.WriteLine($"Dashboard: {dashboard.ColumnCount} columns.");
            foreach (var tile in dashboard.Indicators)
                Output.WriteLine($"{tile.Id} \"{tile.Label}\" {tile.MetricKind} {tile.SourceInstrumentKey} vs {tile.BenchmarkInstrumentKey} at {tile.Row},{tile.Column} span {tile.ColumnSpan}");
        });
        shell.Add("benchmark", "benchmark [KEY BENCHMARKKEY]: set an instrument's intraday benchmark; list the benchmarks", async args =>
        {
            // Both words must name workspace instruments. An unknown word throws from KeyAsync
            // before the benchmark is set, and the rollover revision goes along with the change.
            if (args.Length > 1) await Workspace.SetIntradayBenchmarkAsync(await KeyAsync(args[0]), await KeyAsync(args[1]), Workspace.RolloverState.Revision);
            foreach (var relation in (await Workspace.LoadLayoutAsync()).Benchmarks)
                Output.WriteLine($"{relation.SourceInstrumentKey} vs {relation.BenchmarkInstrumentKey} ({relation.BenchmarkDisplaySymbol})");
        });
        shell.Add("preset", "preset apply FILE: apply a saved workspace preset (layout, instruments, preferences)", async args =>
        {
            // Any first word other than `apply`, including none, is rejected before the file is
            // read.
            if (Workstation.Arg(args, 0) != "apply") throw new ArgumentException("Use `preset apply FILE`.");
            // The preset is normalized before it is applied, so the workspace receives the
            // normalized form, not the raw file content.
            var preset = JsonWorkspaceLayoutStore.NormalizePreset(Read<WorkspacePreset>(Workstation.Arg(args, 1)));
            await Workspace.ApplyPresetAsync(preset);
            Output.WriteLine($"Preset {preset.Name} applied.");
            // The watchlist is printed afterwards because applying a preset can change the saved
            // instruments.
            foreach (var instrument in await Workspace.LoadWatchlistAsync()) PrintInstrument(instrument);
        });
        shell.Add("trading-desk", "trading-desk [sort COLUMN [desc] | filter TEXT]: the trading desk's presentation", async args =>
        {
            var desk = await workstation.TradingDesk.LoadAsync();
            // Descending order is set only when the third word is exactly `desc`, so `trading-desk
            // sort Symbol` always stores ascending order.
            if (args.Length > 1 && args[0] == "sort") await workstation.TradingDesk.SaveAsync(desk with { SortColumn = args[1], Descending = args.Length > 2 && args[2] == "desc" });
            // Every word after `filter` becomes the filter text, joined with single spaces.
            if (args.Length > 1 && args[0] == "filter") await workstation.TradingDesk.SaveAsync(desk with { Filter = string.Join(' ', args[1..]) });
            // Reloaded after either save, so the line shows the stored presentation, including
            // parts these commands do not set.
            desk = await workstation.TradingDesk.LoadAsync();
            Output.WriteLine($"Trading desk: view {desk.SelectedView}, sort {desk.SortColumn}{(desk.Descending ? " desc" : "")}, filter \"{desk.Filter}\", market \"{desk.MarketFilter}\", hidden [{string.Join(' ', desk.HiddenColumns)}].");
        });

        // Subscriptions, quotes, feed preferences, market pulse.
        shell.Add("subscribe", "subscribe SYMBOL [TYPE] [EXCHANGE] [CURRENCY] [MONTH] | KEY: stream an instrument's quotes, bars, tape and depth", async args =>
        {
            // With a single word, the runtime instruments are searched first, then the watchlist,
            // and only when both miss is the word resolved through TWS. With more than one word,
            // the lookups are skipped and the words always resolve as a contract: `subscribe ES`
            // reuses a known ES, while `subscribe ES FUT CME` asks TWS.
            var instrument = (args.Length > 1 ? null : Find(Workspace.GetRuntimeSnapshot().Select(state => state.Instrument).ToArray(), Workstation.Arg(args, 0))
                ?? Find(await Workspace.LoadWatchlistAsync(), args[0])) ?? await Workspace.ResolveAsync(Seed(args));
            var result = await Workspace.SubscribeAsync(instrument);
            // Each feed prints its state, followed by its error code when one is set and its
            // message in parentheses when the message is not empty.
            Output.WriteLine($"{result.InstrumentKey}: " + string.Join(", ", result.Feeds.Select(feed => $"{feed.Feed} {feed.State}{(feed.ErrorCode is { } code ? $" {code}" : "")}{(feed.Message.Length > 0 ? $" ({feed.Message})" : "")}")));
        });
        shell.Add("unsubscribe", "unsubscribe KEY: stop an instrument's streams", async args =>
        {
            // The word is turned into the stored key first, so unsubscribing by display symbol
            // works too.
            var key = await KeyAsync(Workstation.Arg(args, 0));
            await Workspace.UnsubscribeAsync(key);
            // Prints whatever runtime state remains for the key; if the runtime no longer holds
            // the instrument, nothing prints.
            PrintQuotes(key);
        });
        shell.Add("quotes", "quotes [KEY]: the runtime state (last, bid, ask, volume, bars, tape, depth, feed states)", async args =>
            PrintQuotes(args.Length > 0 ? await KeyAsync(args[0]) : null));
        shell.Add("feeds", "feeds KEY [depth on|off] [precision on|off] [extended on|off]: an instrument's feed preferences", async args =>
        {
            var key = await KeyAsync(Workstation.Arg(args, 0));
            var preferences = await Workspace.LoadPreferencesAsync(key);
            var feeds = preferences.Feeds;
            // Words after the key are read in pairs of name and value: `feeds ES depth on extended
            // off` handles `depth` at index 1 and `extended` at index 3. An unknown name or a
            // value other than on or off throws before any save, so a partly valid command changes
            // nothing.
            for (var index = 1; index < args.Length; index += 2)
            {
                feeds = args[index] switch
                {
                    "depth" => feeds with { DepthEnabled = On(Workstation.Arg(args, index + 1)) },
                    "precision" => feeds with { TransactionPrecisionEnabled = On(Workstation.Arg(args, index + 1)) },
                    "extended" => feeds with { ExtendedSessionEnabled = On(Workstation.Arg(args, index + 1)) },
                    var other => throw new ArgumentException($"Unknown feed `{other}`."),
                };
            }
            // Saved only when the feeds differ from the stored ones, so a command with no pairs
            // writes nothing.
            if (feeds != preferences.Feeds) await Workspace.SavePreferencesAsync(preferences with { Feeds = feeds });
            // Reloaded so the printout reflects what the store kept.
            feeds = (await Workspace.LoadPreferencesAsync(key)).Feeds;
            Output.WriteLine($"{key}: depth {OnOff(feeds.DepthEnabled)}, tape precision {OnOff(feeds.TransactionPrecisionEnabled)}, extended session {OnOff(feeds.ExtendedSessionEnabled)}.");
        });
        shell.Add("pulse", "pulse: the market pulse roles, their contracts and quotes", async _ =>
        {
            // The pulse is normalized before listing, so the roles shown are the normalized ones.
            var pulse = (await Workspace.LoadLayoutAsync()).MarketPulse.Normalize();
            foreach (var item in pulse.Items)
            {
                // A fresh snapshot is taken for each item, and the key match ignores case. An item
                // with no runtime state prints without a quote.
                var quote = Workspace.GetRuntimeSnapshot().FirstOrDefault(state => state.Instrument.StableKey.Equals(item.ResolvedInstrumentKey, StringComparison.OrdinalIgnoreCase))?.Quote;
                Output.WriteLine($"{item.DisplayLabel} ({item.Role}{(item.Enabled ? "" : ", off")}): {(item.ResolvedInstrumentKey.Length > 0 ? item.ResolvedInstrumentKey : "unresolved")}" +
                    (quote is null ? "" : $" last {quote.Last} bid {quote.Bid} ask {quote.Ask}"));
            }
        });

        // History.
        shell.Add("backfill", "backfill KEY [MINUTES] [END]: request the 5-second bars of the minutes before END (default now) from TWS", async args =>
        {
            // The instrument must already be in the workspace; InstrumentAsync throws otherwise.
            var instrument = await InstrumentAsync(Workstation.Arg(args, 0));
            // An END without an offset is taken as UTC because of AssumeUniversal, and MINUTES
            // defaults to 30, so `backfill ES 15` asks for the quarter hour ending now.
            var result = await Workspace.BackfillHistoricalRealtimeBarsAsync(instrument, new HistoricalRealtimeBarBackfillRequest
            {
                InstrumentKey = instrument.StableKey,
                EndTimestampUtc = args.Length > 2 ? DateTimeOffset.Parse(args[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) : Time.GetUtcNow(),
                Duration = TimeSpan.FromMinutes(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 30),
                // An index prints no trades: its bars are the midpoint ones the index markers read.
                WhatToShow = instrument.SecurityType.Equals("IND", StringComparison.OrdinalIgnoreCase) ? "MIDPOINT" : "TRADES",
            });
            Output.WriteLine($"{result.InstrumentKey}: {result.BarCount} bars {result.FirstTimestampUtc:u} to {result.LastTimestampUtc:u}. {result.Message}");
        });
        shell.Add("bars", "bars KEY [MINUTES] [archive|session]: the last minutes' 5-second bars from the day archive or the session", async args =>
        {
            // Only workspace instruments are accepted.
            var instrument = await InstrumentAsync(Workstation.Arg(args, 0));
            var to = Time.GetUtcNow();
            // The window ends now and reaches back MINUTES, 30 by default: at 14:00 UTC, `bars ES
            // 15` covers 13:45 to 14:00.
            var from = to.AddMinutes(-(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 30));
            // Only the exact word `session` reads session bars; `archive`, any other word or no
            // third word reads the day archive.
            var bars = args.Length > 2 && args[2] == "session"
                ? await Workspace.LoadSessionBarsAsync(instrument, from, to, 30_000)
                : await Workspace.LoadArchivedRealtimeBarsAsync(instrument, from, to, 30_000);
            Output.WriteLine($"{instrument.StableKey}: {bars.Count} bars.");
            // Only the last ten bars in the returned order are printed, after the total count.
            foreach (var bar in bars.TakeLast(10))
                Output.WriteLine($"{bar.TimestampUtc:u} O {bar.Open} H {bar.High} L {bar.Low} C {bar.Close} V {bar.Volume}{(bar.IsPartial ? " partial" : "")}");
        });
        shell.Add("recovery", "recovery [KEY]: schedule the session's bar recovery for an instrument; show each recovery's progress", async args =>
        {
            // The message prints only when a key was given and scheduling was refused; with no
            // key, the command just lists the known recoveries.
            if (args.Length > 0 && !Workspace.ScheduleSessionBarRecovery(await InstrumentAsync(args[0])))
                Output.WriteLine("No session recovery for an instrument outside the workspace.");
            // Held for the whole listing so the progress handler cannot modify the dictionary
            // during enumeration.
            lock (_recoveryStatuses)
            {
                // The dictionary stays empty until the first progress report arrives.
                if (_recoveryStatuses.Count == 0) Output.WriteLine("No session recovery.");
                foreach (var status in _recoveryStatuses.Values)
                    Output.WriteLine($"{status.InstrumentKey}: {status.Stage} {status.CompletedWindows}/{status.TotalWindows} windows, {status.Events} events, slots {status.CoveredSlots}/{status.ExpectedSlots}. {status.Message}");
            }
        });

        // Transactions and trade evidence.
        shell.Add("transactions", "transactions KEY: recover the session's transactions from TWS's tick history", async args =>
            Output.WriteLine(await Workspace.RecoverTransactionsAsync(await KeyAsync(Workstation.Arg(args, 0)), new PrintedProgress(Output))));
        // Without a DATE, the day is taken from the current time converted to the workspace's
        // default time zone, so just after midnight UTC the day can still be the previous one in
        // that zone.
        shell.Add("operations-other", "operations-other KEY [DATE]: reread a day's archived prints and list the particular operations", async args =>
        {
            var key = await KeyAsync(Workstation.Arg(args, 0));
            Output.WriteLine(await Workspace.LoadOtherOperationsAsync(key, args.Length > 1 ? DateOnly.Parse(args[1], CultureInfo.InvariantCulture)
                : DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(Time.GetUtcNow(), WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId)).Date)));
            // After the reload, the instrument's runtime other operations are listed. An
            // instrument with no runtime state prints none.
            foreach (var print in Workspace.GetRuntimeSnapshot().FirstOrDefault(state => state.Instrument.StableKey == key)?.OtherOperations ?? [])
                Output.WriteLine($"{print.ObservationId} {print.TimestampUtc:O} {print.Price} x {print.Size} {print.Source} {print.PriceEligibility}{(print.QualifiedObservationId is null ? "" : " qualified")}");
        });
        shell.Add("evidence", "evidence import|verify FILE: verify the CBOE evidence in a JSON file and import it for its archived prints", async args =>
        {
            var verb = Workstation.Arg(args, 0);
            // The file is read before the verb is checked, so an unreadable file fails even when
            // the verb is wrong.
            var evidence = Read<List<TradeEvidenceImport>>(Workstation.Arg(args, 1));
            if (verb == "verify")
                foreach (var link in evidence)
                {
                    // Links are verified one at a time, in file order. A failing verification
                    // throws and stops the loop, so later links print nothing.
                    await TradeEvidenceVerifier.VerifyAsync(link.Evidence, CancellationToken.None);
                    Output.WriteLine($"{link.ObservationId}: verified against {link.Evidence.SourceUrl}.");
                }
            else if (verb == "import")
            {
                // The count printed is the number the workspace reports as imported.
                Output.WriteLine($"{await Workspace.ImportTradeEvidenceAsync(evidence)} evidence imported.");
            }
            else throw new ArgumentException("Use `evidence import FILE` or `evidence verify FILE`.");
        });

        // Futures rollover.
        shell.Add("rollover", "rollover: the last futures rollover (run at connect and each hour)", _ =>
        {
            // Reports the last completed rollover and the current rollover state without starting
            // a new run.
            var rollover = Workspace.LastFuturesRollover;
            Output.WriteLine($"Rollover revision {Workspace.RolloverState.Revision}{(Workspace.RolloverState.IsRunning ? " running" : "")}: {rollover.Replacements.Count} replaced, {rollover.RemovedExpiredInstruments.Count} removed, {rollover.Warnings.Count} warnings.");
            foreach (var replacement in rollover.Replacements)
                Output.WriteLine($"{replacement.OldInstrument.DisplaySymbol} ({replacement.ExpiryDate:yyyy-MM-dd}) -> {replacement.NewInstrument.DisplaySymbol} {replacement.NewInstrument.LastTradeDateOrContractMonth}{(replacement.MergedWithExisting ? " merged" : "")}");
            foreach (var warning in rollover.Warnings) Output.WriteLine($"Warning: {warning.Instrument.DisplaySymbol}: {warning.Message}");
            return Task.CompletedTask;
        });

        // Diagnostics, operations, capture health, runtime trace.
        shell.Add("diagnostics", "diagnostics [N]: the latest broker diagnostics", args =>
        {
            // Takes the first N entries of the snapshot (20 by default) and reverses them. If the
            // snapshot lists newest first, the N newest print oldest first.
            foreach (var entry in Workspace.GetDiagnosticsSnapshot().Take(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 20).Reverse())
                Output.WriteLine($"{entry.TimestampUtc:u} {entry.Severity} {entry.Kind} {entry.Source}{(entry.ErrorCode is { } code ? $" {code}" : "")} {entry.InstrumentKey}: {entry.Message}");
            return Task.CompletedTask;
        });
        shell.Add("operations", "operations: the broker operations (queued backfills, repairs) and their states", _ =>
        {
            var operations = Workspace.GetOperationsSnapshot();
            // An empty snapshot prints a single line instead of nothing.
            if (operations.Count == 0) Output.WriteLine("No broker operation.");
            foreach (var operation in operations)
                Output.WriteLine($"{operation.Operation} {operation.State} {operation.InstrumentLabel} {operation.Detail}: {operation.Message}");
            return Task.CompletedTask;
        });
        shell.Add("capture", "capture: the market capture queues and archive writes", _ =>
        {
            // Archive-write counts and the error type are appended only for queues that report
            // them.
            foreach (var queue in Workspace.GetCaptureHealth())
                Output.WriteLine($"{queue.Stage}: queued {queue.Queued} (high {queue.HighWatermark}), in {queue.Enqueued} out {queue.Dequeued}, max wait {queue.MaxQueueWait}" +
                    (queue.ArchiveWrites is { } writes ? $", archive confirmed {writes.ConfirmedRecords} in flight {writes.InFlightRecords} failed {writes.UnconfirmedFailedRecords}" : "") +
                    (queue.ErrorType is { } error ? $", error {error}" : ""));
            return Task.CompletedTask;
        });
        shell.Add("trace", "trace [sqlite on|off] [file on|off]: where the diagnostics are recorded (day files under logs)", args =>
        {
            // Words are read in pairs from index 0, and each pair updates the stored switches.
            // Because _trace persists between calls, `trace file on` leaves the SQLite switch as
            // it was, and `trace` with no words reapplies and prints the current switches.
            for (var index = 0; index < args.Length; index += 2)
                _trace = args[index] switch
                {
                    "file" => _trace with { RecordFile = On(Workstation.Arg(args, index + 1)) },
                    "sqlite" => _trace with { RecordSqlite = On(Workstation.Arg(args, index + 1)) },
                    var other => throw new ArgumentException($"Unknown trace `{other}`; use sqlite or file."),
                };
            // Applied even when no words were given, which pushes the current switches to the
            // workspace again.
            Workspace.ConfigureDiagnosticRecording(_trace);
            Output.WriteLine($"Trace: sqlite {OnOff(_trace.RecordSqlite)}, file {OnOff(_trace.RecordFile)}.");
            // Lists every file under the data root's logs folder, recursively and sorted by path,
            // each with its size in bytes.
            var logs = Path.Combine(workstation.DataRoot, "logs");
            if (Directory.Exists(logs))
                foreach (var file in Directory.EnumerateFiles(logs, "*", SearchOption.AllDirectories).Order())
                    Output.WriteLine($"{Path.GetRelativePath(workstation.DataRoot, file)} {new FileInfo(file).Length} bytes");
            return Task.CompletedTask;
        });
    }


    /// <summary>Adds commands that first wait for a task (the workspace's offline start).</summary>
    private sealed class AddAfter(CommandShell shell, Task first)
    {
        /// <summary>
        /// Each run awaits the shared start task first. Once that task has completed, later
        /// commands pass the await at once, or rethrow the start's failure.
        /// </summary>
        public void Add(string name, string help, Func<string[], Task> run) =>
            shell.Add(name, help, async args => { await first; await run(args); });
    }

    /// <summary>Prints each progress line as it is reported, in order.</summary>
    private sealed class PrintedProgress(TextWriter output) : IProgress<string>
    {
        /// <summary>
        /// Each line is written as soon as it is reported, so progress appears while the recovery
        /// is still running.
        /// </summary>
        public void Report(string value) => output.WriteLine(value);
    }

    /// <summary>The verifier that the trade-evidence import hands each evidence to.</summary>
    private ITradeEvidenceVerifier TradeEvidenceVerifier => workstation.TradeEvidenceVerifier;

    /// <summary>A contract seed from the words SYMBOL [TYPE] [EXCHANGE] [CURRENCY] [MONTH].</summary>
    private static ResolvedInstrument Seed(string[] args)
    {
        // The first word is the symbol. Words after it are uppercased into type, exchange,
        // currency and month; a missing type, exchange or currency keeps the seed's own value,
        // while a missing month is cleared. `resolve es fut` yields symbol es with type FUT.
        var seed = ResolvedInstrument.CreateLookupSeed(Workstation.Arg(args, 0));
        string At(int index, string fallback) => args.Length > index ? args[index].ToUpperInvariant() : fallback;
        return seed with { SecurityType = At(1, seed.SecurityType), Exchange = At(2, seed.Exchange), Currency = At(3, seed.Currency), LastTradeDateOrContractMonth = At(4, "") };
    }

    /// <summary>The instrument a word names: its stable key, or its display symbol.</summary>
    private static ResolvedInstrument? Find(IReadOnlyList<ResolvedInstrument> instruments, string word) =>
        instruments.FirstOrDefault(item => item.StableKey.Equals(word, StringComparison.OrdinalIgnoreCase))
        ?? instruments.FirstOrDefault(item => item.DisplaySymbol.Equals(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>An instrument of the workspace (its runtime, else its watchlist), named by its key or symbol.</summary>
    private async Task<ResolvedInstrument> InstrumentAsync(string word) =>
        Find(Workspace.GetRuntimeSnapshot().Select(state => state.Instrument).ToArray(), word)
        ?? Find(await Workspace.LoadWatchlistAsync(), word)
        ?? throw new ArgumentException($"No instrument `{word}` in the workspace; add or subscribe it first.");

    /// <summary>
    /// Used wherever a command needs the stored key, so a display symbol is turned into that key,
    /// or the command fails with InstrumentAsync's message.
    /// </summary>
    private async Task<string> KeyAsync(string word) => (await InstrumentAsync(word)).StableKey;

    /// <summary>
    /// Throws InvalidDataException when the file deserializes to null; JSON errors and missing
    /// files surface as their own exceptions.
    /// </summary>
    private static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? throw new InvalidDataException($"{path} holds no document.");

    private static string OnOff(bool on) => on ? "on" : "off";

    /// <summary>
    /// Only the exact lowercase words `on` and `off` are accepted; `On` or `yes` throws.
    /// </summary>
    private static bool On(string word) => word is "on" or "off" ? word == "on" : throw new ArgumentException($"Use on or off, not `{word}`.");

    private void PrintSession()
    {
        var session = Workspace.Session;
        // The accounts are printed as the session holds them, inside square brackets.
        Output.WriteLine($"Session: {session.State} {session.Host}:{session.Port} client {session.ClientId}, accounts [{session.ManagedAccounts}] ({session.AccountKind})," +
            $" server time {session.ServerTime}, version {session.ServerVersion}, reconnect attempt {session.ReconnectAttempt}. {session.StatusMessage}");
    }

    /// <summary>
    /// TrimEnd removes the trailing spaces left when the last fields are blank.
    /// </summary>
    private void PrintInstrument(ResolvedInstrument instrument) =>
        Output.WriteLine($"{instrument.StableKey} conId {instrument.ConId} {instrument.DisplaySymbol} {instrument.SecurityType} {instrument.MarketCode} " +
            $"{instrument.Currency} {instrument.LastTradeDateOrContractMonth} {instrument.LongName}".TrimEnd());

    private void PrintQuotes(string? key)
    {
        // A null key lists every runtime instrument; otherwise the key is compared exactly, which
        // works because callers pass keys obtained from KeyAsync.
        foreach (var state in Workspace.GetRuntimeSnapshot().Where(state => key is null || state.Instrument.StableKey == key))
        {
            var quote = state.Quote;
            // The bar at index 0 is the one labelled as last; an empty bar list prints only the
            // count.
            var bar = state.Bars.Count > 0 ? state.Bars[0] : null;
            Output.WriteLine($"{state.Instrument.StableKey} {state.Instrument.DisplaySymbol}{(state.IsSubscribed ? "" : " (not subscribed)")}: last {quote.Last} bid {quote.Bid} ask {quote.Ask} volume {quote.Volume}, " +
                $"{state.Bars.Count} bars{(bar is null ? "" : $" (last {bar.TimestampUtc:HH:mm:ss} C {bar.Close})")}, tape {state.Tape.Count}, depth {state.MarketDepth?.Levels.Count ?? 0} levels, session {state.SessionState}; " +
                $"feeds quote {state.QuoteStatus.State}, bars {state.BarsStatus.State}, tape {state.TapeStatus.State}, depth {state.DepthStatus.State}" +
                (state.LastBrokerMessage.Length > 0 ? $". {state.LastBrokerMessage}" : ""));
        }
    }
}
