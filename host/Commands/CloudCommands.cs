/*
 * Adds to the workstation's shell the `update` command, which is given a check that the broker is
 * disconnected, and the cloud commands for market sync, restore, replay, storage, strategy
 * profiles, presets, connections, the session desk and trades. Each cloud command first awaits
 * CloudAsync for the cloud handle, then calls one of its parts and prints the result. Times given
 * on the command line are parsed as ISO text, with UTC assumed, and days must be in exactly
 * yyyy-MM-dd form.
 */
using System.Globalization;
using DorneRa.Commercial;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// `update` and the account cloud commands. Each cloud command starts the cloud on
/// first use and fails with the reason when no installation credential is stored.
/// </summary>
public sealed partial class Workstation
{
    partial void RegisterCloudCommands(CommandShell shell)
    {
        // The lambda reads the broker state each time `update` asks, not once at registration.
        Program.RegisterUpdateCommand(shell, Updates, DataRoot, Output, () => Broker.Snapshot.State == BrokerConnectionState.Disconnected);

        shell.Add("cloud-sync", "cloud-sync [DAY]: send the recorded market data to the cloud now (DAY: also an older day, yyyy-MM-dd)", async args =>
        {
            var cloud = await CloudAsync();
            // A DAY word becomes the file name DAY.sqlite, which is queued for upload before the
            // single sync pass runs.
            if (args.Length > 0) await cloud.MarketSync.RequestStorageUploadAsync(args[0] + ".sqlite");
            await cloud.MarketSync.SynchronizeOnceAsync();
            var activity = cloud.MarketSync.Activity;
            // The status text comes from the workstation's shared market-sync status field,
            // followed by the last step the sync reported.
            Output.WriteLine($"{_marketSyncStatus} Last step: {activity.Phase} {activity.File} #{activity.ConfirmedSequence}.");
        });
        shell.Add("cloud-restore", "cloud-restore SYMBOL|CONID FROM TO: restore session bars from the cloud (ISO times)", async args =>
        {
            var cloud = await CloudAsync();
            var instrument = await CloudInstrumentAsync(Arg(args, 0));
            // The shared counter is read before and after the restore, and the difference is
            // printed as this restore's events. Anything else that adds to the counter in the
            // meantime is included in the count.
            var before = Interlocked.Read(ref _restoredEvents);
            var coverage = await cloud.MarketSync.RestoreAsync(instrument, CloudTime(Arg(args, 1)), CloudTime(Arg(args, 2)), default);
            Output.WriteLine($"Restored {Interlocked.Read(ref _restoredEvents) - before} bar events for {instrument.StableKey}; covered: " +
                (coverage.Count == 0 ? "nothing" : string.Join(", ", coverage.Select(c => $"{c.From:HH:mm:ss}-{c.To:HH:mm:ss} {c.Stream}{(c.Empty ? " empty" : "")}"))) + ".");
        });
        shell.Add("cloud-recordings", "cloud-recordings FROM TO [OFFSET]: list the cloud's market recordings of those days", async args =>
        {
            // OFFSET defaults to 0, the first page of the listing.
            var catalog = await (await CloudAsync()).Replay.ListAsync(CloudDay(Arg(args, 0)), CloudDay(Arg(args, 1)), args.Length > 2 ? int.Parse(args[2]) : 0, default);
            foreach (var recording in catalog.Recordings)
                Output.WriteLine($"{recording.Date:yyyy-MM-dd} conId {recording.ConId} {recording.Origin} source {recording.SourceId}: " +
                    $"{recording.EventCount} events, last #{recording.LastSequence}, snapshot {recording.SnapshotUtc:u}");
            Output.WriteLine($"{catalog.Recordings.Count} recordings" + (catalog.NextOffset is { } next ? $"; more from offset {next}." : "."));
        });
        shell.Add("cloud-replay", "cloud-replay DAY SYMBOL|CONID [FILE]: read a cloud recording through the replay cache, or save it as a replay FILE", async args =>
        {
            var cloud = await CloudAsync();
            var day = CloudDay(Arg(args, 0));
            var instrument = await CloudInstrumentAsync(Arg(args, 1));
            CloudMarketRecording? recording = null;
            // Pages through the day's recordings starting at offset 0, and stops when the
            // instrument's conId is found or a page returns no next offset.
            for (int? offset = 0; recording is null && offset is { } at;)
            {
                var page = await cloud.Replay.ListAsync(day, day, at, default);
                recording = page.Recordings.FirstOrDefault(item => item.ConId == instrument.ConId);
                offset = page.NextOffset;
            }
            if (recording is null) { Output.WriteLine($"No cloud recording of conId {instrument.ConId} on {args[0]}."); return; }
            // The identity string joins origin, day, conId, source, installation and last
            // sequence, so a recording with new events gets a different identity.
            var identity = $"{recording.Origin}:{recording.Date:yyyy-MM-dd}:{recording.ConId}:{recording.SourceId}:{recording.InstallationId}:{recording.LastSequence}";
            var definition = new ReplayInstrument(instrument, new QuotePreferences { InstrumentKey = instrument.StableKey });
            ReplayArchiveDescriptor descriptor;
            // A sorted dictionary, so the kind counts print in the enum's order.
            var kinds = new SortedDictionary<ReplayEventKind, int>();
            if (args.Length > 2)
            {
                // With a FILE, the recording is streamed into that replay file and nothing is
                // counted, so the summary omits kind counts.
                descriptor = await CloudReplayCache.CreateAsync(Path.GetFullPath(args[2]), definition,
                    cloud.Replay.ReadAsync(recording, instrument, null, default), identity, default);
            }
            else
            {
                // Without a FILE, the cache file name includes the day, conId, source and last
                // sequence, so a recording that has grown is cached in a new file.
                var path = Path.Combine(DataRoot, "cache", "cloud-replay", $"{recording.Date:yyyy-MM-dd}-{recording.ConId}-{recording.SourceId}-{recording.LastSequence}.sqlite");
                // The recording's event count arrives as text and is parsed as a long. The archive
                // also receives the UTC midnight that ends the recording's day, and a callback
                // that fetches event batches from the cloud starting at a given offset.
                await using var archive = new ProgressiveCloudReplayArchive(path, identity, definition, long.Parse(recording.EventCount),
                    new DateTimeOffset(recording.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddDays(1),
                    async (offset, token) => (await cloud.Replay.ReadBatchAsync(recording, instrument, offset, null, token)).Events);
                descriptor = await archive.InspectAsync(path);
                // Reads the whole archive through once, counting events by kind.
                await foreach (var item in archive.ReadAsync(descriptor)) kinds[item.Kind] = kinds.GetValueOrDefault(item.Kind) + 1;
            }
            Output.WriteLine($"Replay {descriptor.Path}: {descriptor.EventCount} events {descriptor.StartUtc:u} to {descriptor.EndUtc:u}" +
                (kinds.Count > 0 ? "; " + string.Join(", ", kinds.Select(kind => $"{kind.Value} {kind.Key}")) : "") + ".");
        });
        shell.Add("cloud-storage", "cloud-storage [FROM TO [CATEGORY [OFFSET]]] | preview DAY | remove DAY | export DAY FILE [CONID]: the cloud's market storage", async args =>
        {
            var storage = (await CloudAsync()).Storage;
            // The first word picks the action; any other word, or none, falls through to the
            // inventory listing.
            switch (args.FirstOrDefault())
            {
                case "preview":
                    var preview = await storage.PreviewAsync(Arg(args, 1), default);
                    Output.WriteLine($"{preview.Day}: {preview.EventCount} events would be removed{(preview.AlreadyRemoved ? " (already removed)" : "")}.");
                    break;
                case "remove":
                    // The removal first previews the day, then hands that preview to RemoveAsync,
                    // which reports whether the removal happened.
                    var removal = await storage.PreviewAsync(Arg(args, 1), default);
                    Output.WriteLine(await storage.RemoveAsync(removal, default)
                        ? $"Removed {removal.EventCount} events of {removal.Day} from the cloud." : $"{removal.Day} was not removed.");
                    break;
                case "export":
                    var inventory = await storage.InspectAsync(Arg(args, 1), args[1], "all", 0, default);
                    var path = Arg(args, 2);
                    // Matching compares the conId's text with the fourth word. Without a fourth
                    // word the comparison is against null, so nothing matches.
                    var found = inventory.Entries.FirstOrDefault(item => item.ConId.ToString() == args.ElementAtOrDefault(3));
                    // Pages through the day's inventory until the conId is found or no further
                    // page exists; this runs only when a conId was given.
                    while (args.Length > 3 && found is null && inventory.NextOffset is { } next)
                        found = (inventory = await storage.InspectAsync(args[1], args[1], "all", next, default)).Entries.FirstOrDefault(item => item.ConId.ToString() == args[3]);
                    var heldDay = inventory.Days?.FirstOrDefault(item => item.Day == args[1]);
                    // With a conId, the entry must be found; without one, the day must appear in
                    // the inventory's day list. Otherwise nothing is written.
                    if (args.Length > 3 ? found is null : heldDay is null)
                    { Output.WriteLine(args.Length > 3 ? $"No cloud recording of conId {args[3]} on {args[1]}." : $"No cloud data on {args[1]}."); break; }
                    // The file is closed before the next line reads it back, so the count covers
                    // everything written.
                    await using (var file = File.Create(path))
                    {
                        if (args.Length > 3)
                            await storage.ExportAsync(found!, inventory.SnapshotUtc, "all", file, default);
                        else
                            await storage.ExportDayAsync(heldDay!, inventory.SnapshotUtc, file, default);
                    }
                    // The event count printed is the written file's line count less one.
                    Output.WriteLine($"Exported {File.ReadLines(args[2]).Count() - 1} events of {args[1]} to {Path.GetFullPath(args[2])}.");
                    break;
                default:
                    // Every word is optional: no FROM or TO passes null, the category defaults to
                    // `all` and the offset to 0.
                    var held = await storage.InspectAsync(args.ElementAtOrDefault(0), args.ElementAtOrDefault(1), args.ElementAtOrDefault(2) ?? "all", args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 0, default);
                    Output.WriteLine($"Cloud storage at {held.SnapshotUtc:u}: {held.Total.EventCount} events, ~{held.Total.EstimatedCompressedBytes} bytes compressed.");
                    foreach (var category in held.Categories) Output.WriteLine($"  {category.Category}: {category.EventCount} events");
                    foreach (var entry in held.Entries)
                        Output.WriteLine($"  {entry.Day} conId {entry.ConId} {entry.Origin} source {entry.SourceId} installation {entry.InstallationId}: {entry.EventCount} events");
                    Output.WriteLine($"  {held.Entries.Length} entries" + (held.NextOffset is { } more ? $"; more from offset {more}." : "."));
                    foreach (var removed in held.Removals) Output.WriteLine($"  removed {removed.Day}{(removed.Completed ? "" : " (in progress)")}");
                    break;
            }
        });

        shell.Add("cloud-profiles", "cloud-profiles: synchronize the strategy profiles with the cloud and list them", async _ =>
        {
            var cloud = await CloudAsync();
            // Synchronizes first, so the listing reads the local store as it stands after the
            // exchange.
            await cloud.Profiles.SynchronizeAsync();
            var profiles = await cloud.ProfileStore.ListAsync();
            foreach (var profile in profiles) Output.WriteLine($"  {profile.Name} ({profile.Id}) revision {profile.Revision}, {profile.Settings.StrategyLabel}");
            Output.WriteLine($"{profiles.Count} strategy profiles in step with the cloud.");
        });
        shell.Add("cloud-presets", "cloud-presets: synchronize the workspace presets with the cloud and list them", async _ =>
        {
            var cloud = await CloudAsync();
            await cloud.Presets.SynchronizeAsync();
            var presets = await cloud.PlanStore.ReadPresetsAsync();
            foreach (var preset in presets) Output.WriteLine($"  {preset.Name} ({preset.Id}): {preset.Instruments.Count} instruments, saved {preset.SavedAtUtc:u}");
            Output.WriteLine($"{presets.Count} workspace presets in step with the cloud.");
        });
        shell.Add("cloud-connections", "cloud-connections [add NAME HOST PORT CLIENTID]: synchronize the connection catalogue and list it", async args =>
        {
            var catalog = (await CloudAsync()).Catalog;
            // The catalogue is loaded with a profile named Settings, built from the host settings,
            // passed in.
            var profiles = await catalog.LoadLocalAsync([new BrokerConnectionProfile { Name = "Settings", Host = Settings.TwsHost, Port = Settings.TwsPort, ClientId = Settings.ClientId }]);
            if (args.FirstOrDefault() == "add")
                await catalog.SaveLocalAsync([.. profiles, new BrokerConnectionProfile { Name = Arg(args, 1), Host = Arg(args, 2), Port = int.Parse(Arg(args, 3)), ClientId = int.Parse(Arg(args, 4)) }]);
            await catalog.SynchronizeAsync();
            // After synchronizing, the catalogue is loaded again with no profiles passed in, and
            // names still in conflict are listed at the end.
            foreach (var profile in await catalog.LoadLocalAsync([])) Output.WriteLine($"  {profile.Name}: {profile.Host}:{profile.Port} client {profile.ClientId}");
            if (catalog.ConflictingProfileNames.Count > 0) Output.WriteLine("In conflict: " + string.Join(", ", catalog.ConflictingProfileNames));
        });
        shell.Add("cloud-connection", "cloud-connection [publish]: the connection this installation uses, as the account selects it; publish makes the settings' connection the account default", async args =>
        {
            var selection = (await CloudAsync()).Selection;
            // `publish` runs before the resolve, so the connection shown reflects the published
            // settings.
            if (args.FirstOrDefault() == "publish") await selection.PublishAsync(SessionOptions);
            var resolved = await selection.ResolveAsync(SessionOptions);
            // Flushed after resolving, before the connection is printed.
            await selection.FlushAsync();
            Output.WriteLine($"Connection: {resolved.Host}:{resolved.Port} client {resolved.ClientId}.");
        });
        shell.Add("cloud-desk", "cloud-desk [designate]: synchronize the session desk; designate makes this computer run the session plan", async args =>
        {
            var desk = (await CloudAsync()).Desk;
            // `designate` replaces the usual synchronization rather than following it.
            if (args.FirstOrDefault() == "designate") await desk.DesignateThisComputerAsync();
            else await desk.SynchronizeAsync();
            Output.WriteLine(desk.ExecutorName is null ? "No computer runs the session plan."
                : $"Session plan executor: {desk.ExecutorName}{(desk.IsExecutor ? " (this computer)" : $"; {desk.ExecutorRuns.Count} runs shared")}.");
        });
        shell.Add("cloud-trades", "cloud-trades: send the real-account executions and commissions now", async _ =>
        {
            var trades = (await CloudAsync()).Trades;
            // One synchronization pass runs, then its status text is printed.
            await trades.SynchronizeOnceAsync();
            Output.WriteLine(trades.Status);
        });
    }

    /// <summary>
    /// Text without an offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset CloudTime(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; any other form throws FormatException.
    /// </summary>
    private static DateOnly CloudDay(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
