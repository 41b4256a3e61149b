/*
 * Defines the backup destination and receipt records and checks scheduled workstation backups
 * against them. ValidateTask checks a task's destination. FolderName and Destination derive one
 * fixed folder per occurrence. ValidateOccurrence reuses both to check a claimed occurrence and,
 * once it has completed, that its receipt points at that folder.
 */
using System.Text.Json;

namespace DorneRa.Domain;

public sealed record WorkstationBackupTarget(string ParentDirectory);

public sealed record WorkstationBackupReceipt(
    string Directory, string ManifestSha256, DateTimeOffset CompletedUtc,
    int Files, long RecordingEvents, long ObservationEvents, long BacktestRuns, int MissingAudio);

public sealed record SessionActionResult(
    string Message, WorkstationBackupReceipt? Backup = null);

public static class ScheduledWorkstationBackup
{
    /// <summary>
    /// Accepts a root-slash path, a backslash-pair network path, or a drive letter with colon and
    /// slash, such as C:\ or C:/. Blank paths, paths with control characters and paths over 4096
    /// characters are rejected.
    /// </summary>
    public static bool PortableAbsolute(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 || path.Any(char.IsControl)) return false;
        if (path.StartsWith('/') || path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        return path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\';
    }

    public static void ValidateTask(SessionTaskDefinition task)
    {
        if (task.Action != SessionTaskAction.BackupWorkstation)
        {
            if (task.BackupTarget is not null) throw new ArgumentException(
                "A backup destination applies only to a workstation backup task.");
            return;
        }
        // A task still awaiting review may lack a destination. ValidateOccurrence rejects such a
        // task once it is claimed.
        if (task.RequiresReview && task.BackupTarget is null) return;
        if (task.BackupTarget is not { } target || !PortableAbsolute(target.ParentDirectory))
            throw new ArgumentException("Choose an absolute parent directory for the workstation backups.");
    }

    public static string FolderName(SessionOccurrence occurrence)
    {
        // Appending the 64-character hex SHA-256 of the occurrence ID to the planned UTC second
        // keeps the name repeatable for one occurrence. It also separates occurrences planned for
        // the same second.
        byte[] identity = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(occurrence.Id));
        return "DorneRa-scheduled-" + occurrence.PlannedUtc.ToUniversalTime()
            .ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) +
            '-' + Convert.ToHexString(identity).ToLowerInvariant();
    }

    public static string Destination(SessionOccurrence occurrence)
    {
        WorkstationBackupTarget? target = occurrence.BackupTask?.BackupTarget ??
            throw new InvalidDataException("Missing scheduled backup destination.");
        return Path.Combine(target.ParentDirectory, FolderName(occurrence));
    }

    public static void ValidateOccurrence(SessionOccurrence occurrence)
    {
        SessionTaskDefinition? task = occurrence.BackupTask;
        if (task is null)
        {
            if (occurrence.BackupResult is not null) throw new InvalidDataException("A backup receipt requires its claimed task.");
            return;
        }
        // Rewraps the task error so that callers checking stored occurrences see only
        // InvalidDataException.
        try { ValidateTask(task); } catch (ArgumentException exception) { throw new InvalidDataException(exception.Message, exception); }
        if (task.Action != SessionTaskAction.BackupWorkstation || task.RequiresReview || task.BackupTarget is null ||
            task.Id != occurrence.TaskId || task.Name != occurrence.Name || string.IsNullOrWhiteSpace(occurrence.Id) ||
            occurrence.PlannedUtc == default || occurrence.UpdatedUtc < occurrence.PlannedUtc ||
            !Enum.IsDefined(occurrence.State))
            throw new InvalidDataException("Invalid scheduled backup claim identity or time.");
        // Only a completed occurrence may carry a receipt, and the check below requires one.
        if (occurrence.State != SessionRunState.Completed)
        {
            if (occurrence.BackupResult is not null) throw new InvalidDataException("An unfinished backup cannot carry a completed receipt.");
            return;
        }
        // Both directories are compared after turning backslashes into slashes and trimming
        // trailing slashes, so D:\b\x\ matches D:/b/x. The receipt must also have a 64-hex-digit
        // manifest hash, finish between the planned and updated times, and list at least one file.
        if (occurrence.BackupResult is not { } receipt || !PortableAbsolute(receipt.Directory) ||
            receipt.Directory.Replace('\\', '/').TrimEnd('/') != Destination(occurrence).Replace('\\', '/').TrimEnd('/') ||
            receipt.ManifestSha256 is not { Length: 64 } || !receipt.ManifestSha256.All(Uri.IsHexDigit) ||
            receipt.CompletedUtc < occurrence.PlannedUtc || receipt.CompletedUtc > occurrence.UpdatedUtc ||
            receipt.Files <= 0 || receipt.RecordingEvents < 0 || receipt.ObservationEvents < 0 ||
            receipt.BacktestRuns < 0 || receipt.MissingAudio < 0)
            throw new InvalidDataException("The scheduled backup needs a complete, matching manifest receipt.");
    }
}
