/*
 * Registers the shell commands that list, save and reopen backtest runs, and that import, review,
 * convert and export legacy XML.zip exchange files. Each handler reads its positional arguments
 * through Workstation.Arg and writes plain lines to the workstation's output. The contracts and
 * parameters commands load a copy by file name from the legacy library directory and print a
 * review. When a name follows the copy argument, they turn the review into a workspace preset, and
 * SavePresetAsync stores it through the session plan store. The export command builds a snapshot
 * of the current workspace and runtime states, and it publishes a file only when the built export
 * reports it can.
 */
using System.Text.Json;
using DorneRa.Application.Services;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The saved backtest runs and the legacy exchange files: import into the library, preset
/// conversion of contracts and parameters, and the export of the current snapshot.
/// </summary>
internal sealed class LibraryCommands(Workstation workstation)
{
    /// <summary>
    /// An expression-bodied property, so it is read again on each use and follows whatever writer
    /// the workstation holds at that moment.
    /// </summary>
    private TextWriter Output => workstation.Output;
    /// <summary>
    /// Captured once at construction; presets from both legacy conversions are saved through this
    /// store.
    /// </summary>
    private readonly SqliteSessionPlanStore _presets = workstation.SessionDesk;

    public void Register(CommandShell shell)
    {
        shell.Add("backtests", "backtests: the saved backtest runs, newest first", async _ =>
        {
            // Issues come back beside the runs and are printed after them without stopping the
            // listing; the closing count covers runs only.
            var (runs, issues) = await workstation.Backtests.ListAsync();
            // A run without a configuration prints an empty strategy column.
            foreach (var run in runs)
                Output.WriteLine($"{run.RunId:N}  {run.CreatedAtUtc:u}  {run.Configuration?.Strategy}  {run.Status}  equity {run.Equity}  " +
                    $"realized {run.RealizedNet}  max drawdown {run.MaximumDrawdown}  {run.ClosedTrades} trades");
            foreach (var issue in issues) Output.WriteLine(issue);
            Output.WriteLine($"{runs.Count} saved runs.");
        });
        shell.Add("backtest-save", "backtest-save FILE: save a completed backtest result (JSON) into the run library", async args =>
        {
            BacktestRunDocument run;
            // The run is fully read and the stream closed before SaveAsync starts; a JSON null
            // becomes an InvalidDataException instead of a saved null run.
            await using (var input = File.OpenRead(Workstation.Arg(args, 0)))
                run = await JsonSerializer.DeserializeAsync<BacktestRunDocument>(input, BacktestRunComparison.JsonOptions)
                    ?? throw new InvalidDataException("The file holds no backtest result.");
            // The returned summary reports the status and the result's SHA-256 as the library
            // recorded them.
            var summary = await workstation.Backtests.SaveAsync(run);
            Output.WriteLine($"Saved run {summary.RunId:N} ({summary.Status}); result SHA-256 {summary.ResultSha256}.");
        });
        shell.Add("backtest-open", "backtest-open RUN: open a saved run's result after checking it against its fingerprint", async args =>
        {
            // RUN is matched as a case-insensitive prefix of the 32-digit "N" form of each listed
            // run ID, so "3fa" opens the first run in list order whose ID starts with those
            // characters.
            var summary = (await workstation.Backtests.ListAsync()).Runs.FirstOrDefault(run => run.RunId.ToString("N").StartsWith(Workstation.Arg(args, 0), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"No saved run {args[0]}.");
            BacktestRunDocument run;
            // The result is read from the stream the library opens for this summary, with the same
            // JSON options used when saving.
            await using (var input = await workstation.Backtests.OpenVerifiedResultAsync(summary))
                run = (await JsonSerializer.DeserializeAsync<BacktestRunDocument>(input, BacktestRunComparison.JsonOptions))!;
            var result = run.Result;
            // Product version and input identity come from the run document; status and the
            // figures below come from its result.
            Output.WriteLine($"Run {run.RunId:N} of {run.CreatedAtUtc:u} ({run.ProductVersion}), input {run.InputIdentity}: {result.Status}");
            Output.WriteLine($"{result.Configuration.Strategy}: equity {result.Equity}, realized {result.RealizedNet}, unrealized {result.Unrealized}, " +
                $"maximum drawdown {result.MaximumDrawdown}; {result.Fills.Count} fills, {result.ClosedTrades.Count} closed trades, {result.EquityCurve.Count} equity points.");
            foreach (var warning in run.Warnings) Output.WriteLine("Warning: " + warning);
        });

        shell.Add("legacy-import", "legacy-import FILE FAMILY: import a legacy XML.zip export (Daily, Contracts, Parameters, Accounts, Trades) into the library", async args =>
        {
            // FAMILY is parsed case-insensitively before any file is read, so an unknown family
            // name throws first.
            var dataset = await LegacyExchangeReader.ReadAsync(Workstation.Arg(args, 0), Enum.Parse<LegacyExchangeFamily>(Workstation.Arg(args, 1), ignoreCase: true));
            var entry = await workstation.LegacyLibrary.ImportAsync(dataset);
            // The extra-column note is appended only when the dataset kept columns beyond the
            // known ones.
            Output.WriteLine($"Imported {entry.Receipt.OriginalName} as {entry.Receipt.Id:N}: {entry.Receipt.Family}, {entry.Receipt.Rows} rows, SHA-256 {entry.Receipt.Sha256}." +
                (dataset.ExtraColumns.Count > 0 ? " Additional fields kept: " + string.Join(", ", dataset.ExtraColumns) + "." : ""));
            Output.WriteLine(dataset.Format.Scope);
        });
        shell.Add("legacy", "legacy: the verified copies in the legacy library, newest first", async _ =>
        {
            var entries = await workstation.LegacyLibrary.ListAsync();
            foreach (var entry in entries)
                Output.WriteLine($"{entry.Receipt.Id:N}  {entry.Receipt.ImportedUtc:u}  {entry.Receipt.Family}  {entry.Receipt.Rows} rows  {entry.Receipt.OriginalName}");
            Output.WriteLine($"{entries.Count} legacy copies.");
        });
        shell.Add("legacy-contracts", "legacy-contracts COPY [NAME]: review a Contracts copy; with NAME, save it as a workspace preset", async args =>
        {
            // COPY is combined with the library directory, so it names a file inside that
            // directory rather than an arbitrary path.
            var (receipt, dataset) = await LegacyExchangeLibrary.InspectAsync(Path.Combine(workstation.LegacyLibrary.DirectoryPath, Workstation.Arg(args, 0)));
            // The review splits rows into selected instruments, future rows still needing a
            // contract choice, and errors; the summary line compares selected against source and
            // available rows.
            var review = LegacyContractPresetConversion.Review(dataset);
            foreach (var row in review.Selected)
                Output.WriteLine($"Row {row.Source.RowNumber}: {row.Instrument.Symbol} {row.Instrument.SecurityType} {row.Instrument.Exchange} {row.Instrument.Currency} (ConId {row.Source.ConId})");
            foreach (var request in review.FutureRequests) Output.WriteLine($"Future row {request.Source.RowNumber} ({request.Seed.Symbol}) needs a contract choice.");
            foreach (var error in review.Errors) Output.WriteLine("Error: " + error);
            Output.WriteLine($"{review.Selected.Count} selected of {review.SourceRows} rows, {review.AvailableRows} left available.");
            // Without NAME the command is review-only and saves nothing.
            if (args.Length < 2) return;
            // The preset name is all remaining arguments joined by spaces, so "legacy-contracts
            // COPY My Preset" saves "My Preset"; the copy's receipt ID in "N" form goes along as
            // its source.
            var preset = LegacyContractPresetConversion.Create(review, await RecordingCommands.CurrentWorkspaceAsync(workstation.WorkspaceCoordinator),
                string.Join(' ', args[1..]), receipt.Id.ToString("N"));
            // When the conversion leaves the ID empty, a fresh GUID and the workstation clock's
            // time are filled in; otherwise the preset is saved as created.
            await SavePresetAsync(preset.Id.Length > 0 ? preset : preset with { Id = Guid.NewGuid().ToString("N"), SavedAtUtc = workstation.Time.GetUtcNow() });
        });
        shell.Add("legacy-parameters", "legacy-parameters COPY [NAME]: review a Parameters copy against the workspace; with NAME, save it as a preset", async args =>
        {
            var (receipt, dataset) = await LegacyExchangeLibrary.InspectAsync(Path.Combine(workstation.LegacyLibrary.DirectoryPath, Workstation.Arg(args, 0)));
            // Parameters are reviewed against the workspace as it stands now, so each row's before
            // and after values reflect the current workspace.
            var review = LegacyParameterPresetConversion.Review(dataset, await RecordingCommands.CurrentWorkspaceAsync(workstation.WorkspaceCoordinator));
            // The target and its before/after values are printed only for rows that have a target.
            foreach (var row in review.Rows)
                Output.WriteLine($"Row {row.Row} {row.Parameter}: {row.Disposition}" + (row.Target.Length > 0 ? $" → {row.Target} ({row.Before} → {row.After})" : "") + $". {row.Note}");
            // Only rows with the Mapped disposition are counted.
            Output.WriteLine($"{review.Rows.Count(row => row.Disposition == LegacyParameterDisposition.Mapped)} mapped of {review.SourceRows} rows." +
                (review.CanCreate ? "" : " No preset can be created from this review."));
            if (args.Length < 2) return;
            await SavePresetAsync(LegacyParameterPresetConversion.Create(review, string.Join(' ', args[1..]), receipt.Id.ToString("N")));
        });
        shell.Add("legacy-export", "legacy-export FAMILY FILE [ZONE] [CURRENCY]: export the current workspace (Contracts, Parameters, Daily) as a legacy XML.zip", async args =>
        {
            // The snapshot pairs the current workspace with the runtime states at one clock
            // reading.
            var snapshot = new LegacyCurrentSnapshot(workstation.Time.GetUtcNow(),
                await RecordingCommands.CurrentWorkspaceAsync(workstation.WorkspaceCoordinator), workstation.Runtime.Snapshot());
            // ZONE defaults to "UTC" and CURRENCY to an empty string when they are omitted.
            var export = await LegacyCurrentExport.BuildAsync(Enum.Parse<LegacyExchangeFamily>(Workstation.Arg(args, 0), ignoreCase: true), snapshot,
                args.Length > 2 ? args[2] : "UTC", args.Length > 3 ? args[3] : "");
            foreach (var note in export.Notes) Output.WriteLine("Note: " + note);
            foreach (var error in export.Errors) Output.WriteLine("Error: " + error);
            // Notes and errors are printed first, so the reasons stay visible when nothing is
            // exported.
            if (!export.CanExport)
            {
                Output.WriteLine("Nothing exported.");
                return;
            }
            await export.PublishAsync(Workstation.Arg(args, 1), workstation.DataRoot);
            // The reported path is FILE resolved against the current directory.
            Output.WriteLine($"Exported {export.Rows.Count} {export.Family} rows to {Path.GetFullPath(args[1])}.");
        });
    }

    /// <summary>
    /// Shared by both preset conversions; it prints the preset's instrument count after the store
    /// accepts it.
    /// </summary>
    private async Task SavePresetAsync(Domain.WorkspacePreset preset)
    {
        await _presets.SavePresetAsync(preset);
        Output.WriteLine($"Saved preset {preset.Name} ({preset.Id}) with {preset.Instruments.Count} instruments.");
    }
}
