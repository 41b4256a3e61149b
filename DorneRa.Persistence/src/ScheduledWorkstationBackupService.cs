/*
 * Runs one scheduled workstation backup for a session occurrence, refusing unless the task matches
 * the occurrence's claim, is running and targets an absolute directory. The claim is checked
 * against the session database under the root before the bundle is created at the occurrence's
 * destination. The bundle inspection's counts are then returned as a receipt and a summary
 * message.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>Session Task adapter: exactly one due local workstation bundle, verified before its immutable result is returned.</summary>
public sealed class ScheduledWorkstationBackupService(string root, string productVersion, string audioBaseDirectory)
{
    public async Task<SessionActionResult> ExecuteAsync(
        SessionTaskDefinition task, SessionOccurrence occurrence, WorkspacePreset currentWorkspace,
        CancellationToken token = default, IProgress<WorkstationBundleProgress>? progress = null)
    {
        SessionTaskScheduler.ValidateTask(task); ScheduledWorkstationBackup.ValidateOccurrence(occurrence);
        // Record equality compares the task with the copy stored on the occurrence, so an edited
        // task no longer matches its claim.
        if (task != occurrence.BackupTask || occurrence.State != SessionRunState.Running || task.BackupTarget is null)
            throw new InvalidOperationException("The backup needs its matching, running session claim.");
        if (!Path.IsPathFullyQualified(task.BackupTarget.ParentDirectory))
            throw new IOException("Choose an absolute backup directory on this operating system.");
        // The claim is verified before any bundle file is written, so a lapsed claim throws
        // without creating output.
        await SqliteSessionPlanStore.VerifyBackupClaimAsync(Path.Combine(root, "session-desk.sqlite"), occurrence, token);
        string destination = ScheduledWorkstationBackup.Destination(occurrence);
        var inspection = await new WorkstationBundleStore().CreateAsync(root, destination, currentWorkspace, productVersion, audioBaseDirectory, progress, token, occurrence);
        // Replay events sum every recording's event count, falling back to 0 when the inspection
        // has no recordings summary.
        var receipt = new WorkstationBackupReceipt(destination, inspection.ManifestSha256, DateTimeOffset.UtcNow,
            inspection.Manifest.Files.Count, inspection.Recordings?.Recordings.Sum(r => r.EventCount) ?? 0, inspection.ObservationEvents,
            inspection.BacktestRuns, inspection.Manifest.MissingAudio.Count);
        return new(
            $"Verified workstation backup: {destination}\n{receipt.Files:N0} files · {receipt.RecordingEvents:N0} replay events · {receipt.ObservationEvents:N0} observation frames · {receipt.BacktestRuns:N0} saved backtests · {receipt.MissingAudio:N0} unavailable audio references. Manifest SHA-256: {receipt.ManifestSha256}", receipt);
    }
}
