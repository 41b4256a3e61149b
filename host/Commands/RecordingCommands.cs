/*
 * Registers the recording and equity commands on the shell. Every recording name is resolved to a
 * file path through Recording, and files are read through the shared archive reader or the lighter
 * preview reader. Coverage results are cached by the workstation's inspection cache under a stamp
 * of the file. Copies and exports validate their destination against the data root before writing.
 * The equity commands inspect one or more journals, combine several into one descriptor, and build
 * a NetLiquidation history that they print, export or read back and verify.
 */
using System.Globalization;
using DorneRa.Application.Coordinators;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// Recordings: the market day files the archive writes, or any recording file given, read
/// through the replay readers; and the equity curve with its drawdown from the portfolio journal,
/// with its performance export. A recording is named by its path, by a day
/// (<c>yyyy-MM-dd</c>, a market day file) or by <c>today</c>.
/// </summary>
internal sealed class RecordingCommands(Workstation workstation)
{
    /// <summary>
    /// _archive inspects and reads whole recordings in replay order; _preview gives the quick look
    /// used for the listing and as the coverage cache's lookup key.
    /// </summary>
    private readonly V4ReplayArchive _archive = new();
    private readonly ReplayPreviewArchive _preview = new();
    /// <summary>
    /// All output goes to the workstation's writer.
    /// </summary>
    private TextWriter Output => workstation.Output;

    /// <summary>The workspace as it stands: its layout, watchlist and the saved preferences of each instrument.</summary>
    internal static async Task<WorkspacePreset> CurrentWorkspaceAsync(WorkspaceCoordinator workspace, CancellationToken token = default)
    {
        var layout = await workspace.LoadLayoutAsync(token);
        var instruments = await workspace.LoadWatchlistAsync(token);
        // Keyed by stable key ignoring case; instruments with no saved preferences are simply
        // absent from the dictionary.
        var preferences = new Dictionary<string, QuotePreferences>(StringComparer.OrdinalIgnoreCase);
        foreach (var instrument in instruments)
            if (await workspace.LoadPreferencesAsync(instrument.StableKey, token) is { } saved) preferences[instrument.StableKey] = saved;
        return new WorkspacePreset { Name = layout.WorkspaceName, Layout = layout, Instruments = instruments.ToList(), Preferences = preferences };
    }

    public void Register(CommandShell shell)
    {
        shell.Add("recordings", "recordings: the market day files with a quick look at each", async _ =>
        {
            // A missing recording directory gives an empty list rather than an error. Files sort
            // ordinally, so day-named files list in date order.
            var files = Directory.Exists(workstation.MarketRecordingDirectory)
                ? Directory.GetFiles(workstation.MarketRecordingDirectory, "*.sqlite").Order(StringComparer.Ordinal).ToArray() : [];
            foreach (var file in files)
            {
                // Each file is previewed on its own, so one bad file does not stop the listing.
                try
                {
                    var preview = await _preview.InspectAsync(file);
                    Output.WriteLine($"{Path.GetFileName(file)}  {preview.EventCount:N0} events  {preview.StartUtc:u} – {preview.EndUtc:u}  {preview.MergeIdentity}");
                }
                catch (Exception failure) when (failure is InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
                {
                    // Only invalid data and SQLite errors are caught and printed; any other
                    // exception ends the command.
                    Output.WriteLine($"{Path.GetFileName(file)}  {failure.Message}");
                }
            }
            Output.WriteLine($"{files.Length} market day files under {workstation.MarketRecordingDirectory}.");
        });
        shell.Add("recording-inspect", "recording-inspect REC: verify a market, trading or portfolio recording and describe it", async args =>
        {
            // Full inspection verifies the recording before its descriptor is printed.
            var descriptor = await _archive.InspectAsync(Recording(Workstation.Arg(args, 0)));
            Output.WriteLine($"{descriptor.Kind} recording {descriptor.Path}");
            Output.WriteLine($"{descriptor.EventCount:N0} events, last sequence {descriptor.LastSequence:N0}, {descriptor.StartUtc:u} – {descriptor.EndUtc:u}, " +
                $"reception order {(descriptor.HasReceptionOrder ? "recorded" : "unavailable")}, capture {descriptor.CaptureSummary?.Closure.ToString() ?? "-"}");
            Output.WriteLine($"Identity {descriptor.MergeIdentity ?? descriptor.SourceRecordingId ?? "-"}; fingerprint {descriptor.SourceFingerprint}");
            if (descriptor.MarketDates.Count > 0) Output.WriteLine("Market dates: " + string.Join(", ", descriptor.MarketDates.Select(day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
            Output.WriteLine(descriptor.QualityMessage);
        });
        shell.Add("recording-read", "recording-read REC [COUNT] [INSTRUMENT]: the first COUNT events (20) in replay order, of the instrument named by key or symbol", async args =>
        {
            // COUNT defaults to 20 events.
            var count = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 20;
            var descriptor = await _archive.InspectAsync(Recording(Workstation.Arg(args, 0)));
            var shown = 0;
            // A symbol names the keys whose definitions in the recording carry it; definitions replay first.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { args.Length > 2 ? args[2] : "" };
            await foreach (var item in _archive.ReadAsync(descriptor))
            {
                // A definition whose display symbol equals the argument adds its stable key, so
                // every later event of that key passes the filter.
                if (args.Length > 2 && item.Definition?.Instrument.DisplaySymbol.Equals(args[2], StringComparison.OrdinalIgnoreCase) == true) keys.Add(item.Definition.Instrument.StableKey);
                if (args.Length > 2 && !keys.Contains(item.InstrumentKey)) continue;
                Output.WriteLine($"{item.Sequence,8} {item.AvailableAtUtc:HH:mm:ss.fff} {item.Kind,-14} {item.InstrumentKey,-14} {Describe(item)}");
                // Reading stops as soon as COUNT events have been shown, instead of scanning the
                // rest of the file.
                if (++shown == count) break;
            }
            Output.WriteLine($"{shown} of {descriptor.EventCount:N0} events shown.");
        });
        shell.Add("recording-coverage", "recording-coverage REC: 5-second bar coverage and activity of each instrument of a market recording", async args =>
        {
            var path = Recording(Workstation.Arg(args, 0));
            var preview = await _preview.InspectAsync(path);
            // A cache hit skips the full coverage scan and marks the output as verified earlier.
            var inspection = await workstation.InspectionCache.TryLoadAsync(preview, default);
            var cached = inspection is not null;
            if (inspection is null)
            {
                // The stamp is taken before the scan, so the saved entry describes the file as it
                // stood when scanning began.
                var stamp = ReplayInspectionCache.Stamp(preview.Path);
                IReadOnlyList<ReplayCoverageAnalyzer.InstrumentProgress> figures = [];
                // The progress callback replaces figures with each report, so the last report
                // supplies the per-instrument low and high.
                var (descriptor, coverage) = await workstation.RecordingJournal.InspectWithCoverageAsync(path, [], default, preview.LastSequence, progress => figures = progress);
                inspection = new ReplayInspectionCache.Inspection(descriptor, coverage, figures);
                await workstation.InspectionCache.SaveAsync(inspection, stamp, default);
            }
            Output.WriteLine($"{inspection.Descriptor.EventCount:N0} events up to sequence {inspection.Descriptor.LastSequence:N0}" + (cached ? " (verified earlier, unchanged since)." : "."));
            foreach (var instrument in inspection.Coverage.Instruments)
            {
                // Figures are matched to instruments by key, ignoring case; a range prints only
                // when both low and high are present.
                var figure = inspection.Figures.FirstOrDefault(item => item.InstrumentKey.Equals(instrument.InstrumentKey, StringComparison.OrdinalIgnoreCase));
                Output.WriteLine($"{instrument.DisplaySymbol} ({instrument.InstrumentKey}): {instrument.Status}. {instrument.Detail} " +
                    $"Quotes {instrument.QuoteEvents:N0}, trades {instrument.TradePrints:N0}, bars {instrument.UniqueBars:N0}" +
                    (figure is { Low: { } low, High: { } high } ? $", range {low}–{high}." : "."));
            }
            Output.WriteLine($"Bars {inspection.Coverage.BarEvents:N0}: {inspection.Coverage.UniqueBars:N0} unique, {inspection.Coverage.DuplicateBars:N0} duplicates, {inspection.Coverage.ConflictingBars:N0} conflicting.");
        });
        shell.Add("recording-compact", "recording-compact REC: drop identical repeated bars of a market recording (the original is kept beside it)", async args =>
        {
            // The backup path tells the outcome: an empty one means nothing was removed and the
            // file was left unchanged.
            var result = await SqliteReplayJournal.CompactAsync(Recording(Workstation.Arg(args, 0)));
            Output.WriteLine($"Compacted {result.Path}: {result.OriginalEvents:N0} events, {result.RetainedEvents:N0} kept, " +
                $"{result.RemovedDuplicateEvents:N0} identical repeats removed, {result.ConflictingBarEvents:N0} conflicting bars kept." +
                (result.BackupPath.Length > 0 ? $" Original kept at {result.BackupPath}." : " Nothing to remove; the file is unchanged."));
        });
        shell.Add("recording-append", "recording-append TARGET SOURCE INSTRUMENT [--replace]: append an instrument's events recovered in SOURCE to the TARGET recording", async args =>
        {
            var target = Recording(Workstation.Arg(args, 0));
            // The source is inspected and read in full; TARGET is only resolved to a path and
            // passed on.
            var source = await _archive.InspectAsync(Recording(Workstation.Arg(args, 1)));
            var events = new List<ReplayEvent>();
            ReplayInstrument? definition = null;
            await foreach (var item in _archive.ReadAsync(source))
            {
                // Keeps every event of the named instrument key, matched ignoring case.
                if (!item.InstrumentKey.Equals(Workstation.Arg(args, 2), StringComparison.OrdinalIgnoreCase)) continue;
                // The last non-null definition seen is kept; events without one leave it
                // unchanged.
                definition = item.Definition ?? definition;
                events.Add(item);
            }
            // Appending needs the instrument's definition, so a source without one fails before
            // the target is touched.
            if (definition is null) throw new InvalidDataException($"{args[2]} has no instrument definition in {source.Path}.");
            // The --replace switch is matched exactly and is case-sensitive.
            var result = await workstation.RecordingJournal.AppendRecoveredAsync(target, definition, events, args.Contains("--replace"));
            Output.WriteLine($"{result.AddedEvents:N0} events appended, {result.SkippedExistingEvents:N0} already present" +
                (result.DefinitionAdded ? "; the instrument's definition was added." : "."));
        });
        shell.Add("recording-copy", "recording-copy DIR REC...: copy recordings into the new folder DIR as a verified, self-standing set", async args =>
        {
            // The destination is validated against the data root before anything is read. Every
            // argument after DIR is a recording name, resolved like any other.
            AtomicFileExport.ValidateOutsideDirectory(Workstation.Arg(args, 0), workstation.DataRoot);
            PrintCopy(await new RecordingCopyStore().CreateAsync(args[1..].Select(Recording).ToArray(), Path.GetFullPath(Workstation.Arg(args, 0)), Program.Version));
        });
        shell.Add("recording-copy-check", "recording-copy-check DIR: verify a recording copy set against its manifest", async args =>
            PrintCopy(await new RecordingCopyStore().InspectAsync(Workstation.Arg(args, 0))));

        // Arguments after CONNECTION are journal names; with none, EquityAsync falls back to the
        // defaults.
        shell.Add("equity", "equity ACCOUNT CONNECTION [JOURNAL...]: NetLiquidation curve and drawdown from the portfolio journal (default portfolio.sqlite and trading.sqlite); CONNECTION as recorded, HOST:PORT/client:ID", async args =>
            PrintEquity(await EquityAsync(Workstation.Arg(args, 0), Workstation.Arg(args, 1), args[2..])));
        shell.Add("equity-export", "equity-export FILE ACCOUNT CONNECTION [JOURNAL...]: export the performance audit (.json) or the equity points (.csv); CONNECTION as recorded, HOST:PORT/client:ID", async args =>
        {
            AtomicFileExport.ValidateOutsideDirectory(Workstation.Arg(args, 0), workstation.DataRoot);
            var report = await EquityAsync(Workstation.Arg(args, 1), Workstation.Arg(args, 2), args[3..]);
            // The extension picks the format: .csv, in any case, publishes only the points through
            // an atomic write. Any other name gets the full performance audit.
            if (Workstation.Arg(args, 0).EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                await AtomicFileExport.PublishAsync(args[0], (temporary, token) => File.WriteAllTextAsync(temporary, PortfolioEquityExport.PointsCsv(report), token), [], false);
            else
                await PortfolioPerformanceFile.ExportAsync(args[0], new PortfolioPerformanceReport { Equity = report }, [], protectedDirectory: workstation.DataRoot);
            Output.WriteLine($"Exported {report.Points.Count} equity points to {Path.GetFullPath(args[0])} (input {report.InputSha256}).");
        });
        shell.Add("equity-verify", "equity-verify FILE: read an exported performance audit back, recomputing everything it derives", async args =>
        {
            // The stream is disposed when the handler ends. The audit's equity part is printed
            // exactly like a freshly built report.
            await using var input = File.OpenRead(Workstation.Arg(args, 0));
            PrintEquity((await PortfolioPerformance.ReadVerifiedAsync(input)).Equity);
        });
    }

    private string Recording(string name)
    {
        // today resolves to the archive's path for the current UTC time.
        if (name.Equals("today", StringComparison.OrdinalIgnoreCase)) return workstation.Archive.GetArchivePath(workstation.Time.GetUtcNow());
        // A name that parses exactly as yyyy-MM-dd becomes that name plus .sqlite in the market
        // recording directory. Any other name is a path, made absolute against the current
        // directory.
        return DateOnly.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? Path.Combine(workstation.MarketRecordingDirectory, name + ".sqlite") : Path.GetFullPath(name);
    }

    /// <summary>
    /// Patterns are tried in order, so an event with several payloads is described by the first one
    /// matched. An event with none gives an empty string.
    /// </summary>
    private static string Describe(ReplayEvent item) => item switch
    {
        { Definition: { } definition } => $"{definition.Instrument.DisplaySymbol} {definition.Instrument.SecurityType} {definition.Instrument.Exchange} {definition.Instrument.Currency}",
        { Quote: { } quote } => $"bid {quote.Bid} ask {quote.Ask} last {quote.Last}",
        { Bar: { } bar } => $"{bar.TimestampUtc:HH:mm:ss} O {bar.Open} H {bar.High} L {bar.Low} C {bar.Close} V {bar.Volume}",
        { DailyBar: { } daily } => $"{daily.Date:yyyy-MM-dd} O {daily.Open} H {daily.High} L {daily.Low} C {daily.Close} V {daily.Volume}",
        { HistoricalBar: { } bar } => $"{bar.BarSize} {bar.TimestampUtc:HH:mm:ss} O {bar.Open} H {bar.High} L {bar.Low} C {bar.Close} V {bar.Volume}",
        { Trade: { } trade } => $"{trade.Size} @ {trade.Price}",
        { Depth: { } depth } => $"depth {depth.Levels.Count} levels",
        { Trading: { } trading } => $"{trading.Kind} {trading.Account} {trading.Message}",
        { Portfolio: { } portfolio } => $"{portfolio.Kind} {portfolio.Account} {portfolio.Value?.Key} {portfolio.Value?.RawValue} {portfolio.Value?.Currency}",
        { Capture: { } capture } => $"{capture.Phase} {capture.SegmentId}",
        _ => ""
    };

    private void PrintCopy(RecordingCopyInspection copy)
    {
        // Prints the manifest's product version and creation time, then one line per copied file
        // with its source name and SHA-256.
        Output.WriteLine($"Verified recording copy {copy.Directory} ({copy.Manifest.ProductVersion}, {copy.Manifest.CreatedUtc:u}):");
        foreach (var file in copy.Manifest.Files)
            Output.WriteLine($"{file.Name} ← {file.SourceName}: {file.Kind}, {file.Events:N0} events, {file.StartUtc:u} – {file.EndUtc:u}, SHA-256 {file.Sha256}");
    }

    /// <summary>The journals are inspected and, when several, merged by availability time.</summary>
    private async Task<PortfolioEquityReport> EquityAsync(string account, string connection, string[] journals)
    {
        // Without journal names, portfolio.sqlite and trading.sqlite under the data root are used,
        // skipping whichever does not exist.
        if (journals.Length == 0)
            journals = new[] { "portfolio.sqlite", "trading.sqlite" }.Select(name => Path.Combine(workstation.DataRoot, name)).Where(File.Exists).ToArray();
        var parts = new List<ReplayArchiveDescriptor>();
        // Each journal name goes through Recording, so day names and today work as well.
        foreach (var journal in journals) parts.Add(await _archive.InspectAsync(Recording(journal)));
        // The first portfolio-kind part supplies the source recording id, so at least one
        // portfolio journal is required.
        var portfolio = parts.FirstOrDefault(part => part.Kind == ReplayRecordingKind.Portfolio)
            ?? throw new InvalidDataException("Choose a portfolio journal (portfolio.sqlite under the data folder).");
        // A single journal is used as it is. Several are combined into one descriptor running from
        // the earliest start to the latest end, with event counts summed, reception order only
        // when every part has it, and the parts attached.
        var descriptor = parts.Count == 1 ? portfolio : new ReplayArchiveDescriptor("", parts.Min(part => part.StartUtc), parts.Max(part => part.EndUtc),
            parts.Sum(part => part.EventCount), parts.Sum(part => part.EventCount), parts.All(part => part.HasReceptionOrder), "Recorded journals.") { Parts = parts };
        // The combined event count is passed along with the portfolio's recording id, the account,
        // the connection and the program version.
        return await PortfolioEquityHistory.BuildAsync(_archive, descriptor, descriptor.EventCount, portfolio.SourceRecordingId!, account, connection,
            new PortfolioEquityConfiguration(), Program.Version);
    }

    private void PrintEquity(PortfolioEquityReport report)
    {
        // Each report prints its segments with change and drawdown, then its daily lines, its gaps
        // and the input hash.
        Output.WriteLine($"Equity of {report.Account} on {report.Connection}: {report.Points.Count} NetLiquidation observations from {report.EventsProcessed:N0} events. {report.Status}");
        foreach (var segment in report.Segments)
            Output.WriteLine($"Segment {segment.Segment} {segment.Currency}: {segment.Observations} points, {segment.FirstValue} → {segment.LastValue} (change {segment.Change}), " +
                $"maximum drawdown {segment.MaximumDrawdown}" + (segment.MaximumDrawdownPercent is { } percent ? $" ({percent:0.##} %)" : ""));
        foreach (var day in report.Daily)
            Output.WriteLine($"  {day.Day:yyyy-MM-dd} {day.Currency}: {day.FirstValue} → {day.LastValue}, maximum drawdown {day.MaximumDrawdown}");
        foreach (var gap in report.Gaps) Output.WriteLine($"Gap after input {gap.InputOrdinal} at {gap.AvailableAtUtc:u}: {gap.Reason}");
        Output.WriteLine($"Input SHA-256 {report.InputSha256}");
    }
}
