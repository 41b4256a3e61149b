/*
 * Registers the backup and storage commands on the command shell. Each command becomes a call on
 * the workstation's bundle store, backup recovery service or local storage service, and prints
 * what comes back. Recovery commands name a receipt either by folder or by bare id. The restore,
 * finish and finalize commands each read a fresh preview of the receipt before acting on it. Any
 * exception from a handler reaches CommandShell, which prints it as that command's failure.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// Workstation backups and their two-step recovery, and the local storage inventory with its
/// cleanup at the next start.
/// </summary>
internal sealed class BackupCommands(Workstation workstation)
{
    private TextWriter Output => workstation.Output;
    /// <summary>
    /// Bare receipt ids resolve under this folder of the data root.
    /// </summary>
    private string Receipts => Path.Combine(workstation.DataRoot, "backup-recovery");

    public void Register(CommandShell shell)
    {
        shell.Add("backup", "backup DIR: write a verified workstation backup into the new folder DIR", async args =>
        {
            AtomicFileExport.ValidateOutsideDirectory(Workstation.Arg(args, 0), workstation.DataRoot);
            // The bundle reads from the data root itself, takes the current workspace from the
            // coordinator, and resolves relative sound paths against the application's base
            // directory.
            var inspection = await new WorkstationBundleStore().CreateAsync(workstation.DataRoot, Path.GetFullPath(Workstation.Arg(args, 0)),
                await RecordingCommands.CurrentWorkspaceAsync(workstation.WorkspaceCoordinator), Program.Version, AppContext.BaseDirectory);
            Output.WriteLine($"Verified workstation backup: {inspection.Directory}");
            // The replay-event figure sums the event counts of the copied recordings and shows 0
            // when no recording was copied.
            Output.WriteLine($"{inspection.Manifest.Files.Count:N0} files · {inspection.Recordings?.Recordings.Sum(r => r.EventCount) ?? 0:N0} replay events · " +
                $"{inspection.ObservationEvents:N0} observation frames · {inspection.BacktestRuns:N0} saved backtests · " +
                $"{inspection.Manifest.MissingAudio.Count:N0} unavailable audio references. Manifest SHA-256: {inspection.ManifestSha256}");
        });
        // backup-delete takes the backup folder itself; the other recovery commands take a
        // receipt.
        shell.Add("backup-delete", "backup-delete DIR: move a workstation backup into a recovery receipt (restorable until finished)", async args =>
            Print(await workstation.BackupRecovery.StageDeletionAsync(Workstation.Arg(args, 0))));
        shell.Add("backup-receipt", "backup-receipt RECEIPT: check a recovery receipt's held files and the choices it offers", async args =>
            Print(await workstation.BackupRecovery.PreviewAsync(Receipt(Workstation.Arg(args, 0)))));
        // Restore, finish and finalize share ExecuteAsync and differ only in the action they pass.
        shell.Add("backup-restore", "backup-restore RECEIPT: restore a verified copy of the backup to its original folder", args =>
            ExecuteAsync(args, BackupRecoveryAction.RestoreCopy));
        shell.Add("backup-finish", "backup-finish RECEIPT: delete the held files of the backup for good", args =>
            ExecuteAsync(args, BackupRecoveryAction.FinishDeletion));
        shell.Add("backup-finalize", "backup-finalize RECEIPT: remove a receipt whose backup was restored or fully deleted", args =>
            ExecuteAsync(args, BackupRecoveryAction.FinalizeReceipt));

        shell.Add("storage", "storage: the local storage inventory, the cleanup queued for the next start and the last one", async _ =>
        {
            var inventory = await workstation.LocalStorage.InspectAsync();
            // Prints one line per item: key, kind, day or a dash, size, upload state, then either
            // deletable or its protection, plus any error.
            foreach (var item in inventory.Items)
                Output.WriteLine($"{item.Key}  {item.Kind}  {item.Day?.ToString("yyyy-MM-dd") ?? "-"}  {LocalStorageSize.Format(item.Bytes)}  " +
                    $"upload {item.UploadState}" + (item.CanDelete ? "  deletable" : $"  protected: {item.Protection}") +
                    (string.IsNullOrEmpty(item.Error) ? "" : $"  {item.Error}"));
            Output.WriteLine($"{inventory.Items.Count} items, {LocalStorageSize.Format(inventory.TotalBytes)} under {inventory.Root}" +
                (inventory.FreeBytes is { } free ? $", {LocalStorageSize.Format(free)} free." : "."));
            // The pending and the last cleanup summaries print only when the service returns one.
            if (await workstation.LocalStorage.PendingSummaryAsync() is { } pending) Output.WriteLine(pending);
            if (await workstation.LocalStorage.LastResultAsync() is { } last) Output.WriteLine(last);
        });
        shell.Add("storage-clean", "storage-clean [--confirmed] KEY...: queue the listed items for deletion at the next start", async args =>
        {
            // --confirmed may appear anywhere among the arguments; every other argument is an
            // inventory key, and duplicate keys are merged.
            var confirmedOnly = args.Contains("--confirmed");
            var keys = args.Where(arg => arg != "--confirmed").ToHashSet(StringComparer.Ordinal);
            var items = (await workstation.LocalStorage.InspectAsync()).Items.Where(item => keys.Contains(item.Key)).ToArray();
            // Every key must match an item of a fresh inventory: keys a and b with only a present
            // throw naming b, and nothing is queued.
            if (items.Length != keys.Count) throw new InvalidOperationException("Not in the inventory: " + string.Join(", ", keys.Except(items.Select(item => item.Key))));
            await workstation.LocalStorage.QueueCleanupAsync(items, confirmedOnly);
            Output.WriteLine(await workstation.LocalStorage.PendingSummaryAsync());
        });
        shell.Add("storage-cancel", "storage-cancel: cancel the queued cleanup", async _ =>
        {
            await workstation.LocalStorage.CancelCleanupAsync();
            Output.WriteLine("No cleanup is queued.");
        });
    }

    /// <summary>A receipt is named by its folder, or by its id under the data root's receipts.</summary>
    private string Receipt(string name) => Path.IsPathRooted(name) || name.Contains(Path.DirectorySeparatorChar) ? name : Path.Combine(Receipts, name);

    /// <summary>
    /// The preview is read right before executing, so the action applies to the receipt's current
    /// state and not to one seen by an earlier command.
    /// </summary>
    private async Task ExecuteAsync(string[] args, BackupRecoveryAction action)
    {
        var preview = await workstation.BackupRecovery.PreviewAsync(Receipt(Workstation.Arg(args, 0)));
        var result = await workstation.BackupRecovery.ExecuteAsync(preview, action);
        // The restored folder, the bytes removed and the interruption point are added only when
        // the result carries them.
        Output.WriteLine($"{result.Action} done for receipt {Path.GetFileName(result.ReceiptDirectory)}" +
            (result.RestoredDirectory is { } restored ? $"; verified copy at {restored}" : "") +
            (result.BytesRemovedThisAttempt > 0 ? $"; {LocalStorageSize.Format(result.BytesRemovedThisAttempt)} removed" : "") +
            (result.Interrupted is { } interrupted ? $"; interrupted at {interrupted}" : "") + ".");
    }

    /// <summary>
    /// Shows the receipt's state, counts held files by their Present flag, and lists the recovery
    /// commands whose flag is set; the list is empty when none is offered.
    /// </summary>
    private void Print(BackupRecoveryPreview preview)
    {
        Output.WriteLine($"Receipt {Path.GetFileName(preview.Directory)}: {preview.State}. {preview.Explanation}");
        Output.WriteLine($"Backup {preview.OriginalName} ({preview.RestoreDirectory}): {preview.Files.Count(file => file.Present)} of {preview.Files.Count} files held intact; manifest {preview.ManifestSha256}.");
        var offered = new[] { (preview.CanRestore, "backup-restore"), (preview.CanFinishDeletion, "backup-finish"), (preview.CanFinalize, "backup-finalize") };
        Output.WriteLine("Offered: " + string.Join(", ", offered.Where(choice => choice.Item1).Select(choice => choice.Item2)));
    }
}
