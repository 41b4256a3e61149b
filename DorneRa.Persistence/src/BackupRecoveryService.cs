/*
 * Moves a backup folder's files into a new receipt folder under receiptsDirectory and later acts
 * on that receipt. StageDeletionAsync hashes every file and writes receipt.json durably before
 * moving the files into staged/ and removing the bundle folder. PreviewAsync rereads the receipt
 * and rechecks each staged file by size and SHA-256. From that it derives one of four states and
 * the choices the state permits, and it fingerprints the receipt bytes. ExecuteAsync reruns
 * PreviewAsync and refuses to act unless the fingerprint and state still match the preview it was
 * given, so callers preview first and pass that same preview back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Application.Abstractions;

namespace DorneRa.Persistence;

/// <summary>One immutable file recorded by a recovery receipt.</summary>
public sealed record BackupRecoveryFile(string Name, long Bytes, string Sha256, bool Present);

/// <summary>The only state a caller may turn into an operator choice.</summary>
public sealed class BackupRecoveryPreview
{
    /// <summary>
    /// The constructor is internal, so outside this assembly a preview comes only from
    /// PreviewAsync, whose state decides the three Can flags.
    /// </summary>
    internal BackupRecoveryPreview(string directory, DateTimeOffset createdUtc,
        string fingerprint, string originalName, string manifestSha256, string restoreDirectory,
        BackupRecoveryState state, IEnumerable<BackupRecoveryFile> files,
        bool canRestore, bool canFinishDeletion, bool canFinalize, string explanation)
    {
        Directory = directory; CreatedUtc = createdUtc; Fingerprint = fingerprint;
        OriginalName = originalName; ManifestSha256 = manifestSha256;
        RestoreDirectory = restoreDirectory; State = state;
        // ToArray copies the sequence, so the list cannot change after the preview is built.
        Files = Array.AsReadOnly(files.ToArray()); CanRestore = canRestore;
        CanFinishDeletion = canFinishDeletion; CanFinalize = canFinalize;
        Explanation = explanation;
    }
    public string Directory { get; }
    public DateTimeOffset CreatedUtc { get; }
    /// <summary>
    /// Hex SHA-256 of the raw receipt.json bytes; ExecuteAsync compares it to detect any rewrite of
    /// the receipt between preview and action.
    /// </summary>
    public string Fingerprint { get; }
    public string OriginalName { get; }
    public string ManifestSha256 { get; }
    /// <summary>
    /// The bundle's original full path, which is where a restored copy is written.
    /// </summary>
    public string RestoreDirectory { get; }
    public BackupRecoveryState State { get; }
    public IReadOnlyList<BackupRecoveryFile> Files { get; }
    public bool CanRestore { get; }
    public bool CanFinishDeletion { get; }
    public bool CanFinalize { get; }
    public string Explanation { get; }
}

/// <summary>Returned only after the receipt has been durably committed.</summary>
public sealed record BackupRecoveryResult(
    BackupRecoveryAction Action, string ReceiptDirectory,
    string? RestoredDirectory, long BytesRemovedThisAttempt, string? Interrupted);

/// <summary>
/// Deletes a workstation backup in two steps that can always be recovered: its files are first
/// moved into a recovery receipt folder (<c>staged/</c> plus <c>receipt.json</c>, which lists
/// every file with its size and hash), and only an explicit later choice restores a verified copy,
/// finishes the deletion, or finalizes the receipt. Each choice is checked against the preview the
/// operator saw, and its result is returned only once the receipt is durably written.
/// </summary>
public sealed class BackupRecoveryService(string receiptsDirectory)
{
    public const string ReceiptName = "receipt.json";
    private const string StagedFolder = "staged";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The persisted receipt form. PreviewAsync accepts only SchemaVersion 1, and RestoredDirectory
    /// stays null until a verified copy has been recorded.
    /// </summary>
    private sealed record Receipt(int SchemaVersion, DateTimeOffset CreatedUtc, string OriginalName, string ManifestSha256,
        string RestoreDirectory, IReadOnlyList<BackupRecoveryFile> Files, string? RestoredDirectory);

    /// <summary>Moves a verified bundle into a new receipt; the bundle folder is gone afterwards.</summary>
    public async Task<BackupRecoveryPreview> StageDeletionAsync(string bundleDirectory, CancellationToken token = default)
    {
        // Normalizing first makes the relative names and the recorded RestoreDirectory independent
        // of the caller's working directory.
        bundleDirectory = Path.GetFullPath(bundleDirectory);
        var manifest = Path.Combine(bundleDirectory, WorkstationBundleStore.ManifestName);
        if (!File.Exists(manifest)) throw new InvalidDataException("Only a workstation backup folder can be deleted here.");
        // The names are relative with forward slashes and sorted ordinally, so the receipt order
        // is stable; the manifest is listed like any other file.
        var names = Directory.GetFiles(bundleDirectory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(bundleDirectory, file).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();
        var files = new List<BackupRecoveryFile>();
        foreach (var name in names)
            files.Add(new(name, new FileInfo(Path.Combine(bundleDirectory, name)).Length, await HashAsync(Path.Combine(bundleDirectory, name), token), true));
        // Each deletion gets a fresh folder named by a 32-digit hex GUID, so receipts never share
        // a directory.
        var directory = Path.Combine(receiptsDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(directory, StagedFolder));
        // The receipt is durable before the first file moves, so an interruption leaves a receipt
        // that knows every file, wherever it is.
        await WriteReceiptAsync(directory, new Receipt(1, DateTimeOffset.UtcNow, Path.GetFileName(bundleDirectory),
            await HashAsync(manifest, token), bundleDirectory, files, null), token);
        foreach (var name in names)
        {
            var target = Path.Combine(directory, StagedFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(Path.Combine(bundleDirectory, name), target);
        }
        // After the moves only empty subfolders remain, and the recursive delete removes them.
        Directory.Delete(bundleDirectory, true);
        // The returned preview is rebuilt from disk, so it carries the fingerprint that
        // ExecuteAsync will later expect.
        return await PreviewAsync(directory, token);
    }

    /// <summary>Reads a receipt and checks every staged file against it.</summary>
    public async Task<BackupRecoveryPreview> PreviewAsync(string receiptDirectory, CancellationToken token = default)
    {
        receiptDirectory = Path.GetFullPath(receiptDirectory);
        // The raw bytes are kept so the fingerprint below covers exactly what was read.
        var bytes = await File.ReadAllBytesAsync(Path.Combine(receiptDirectory, ReceiptName), token);
        var receipt = JsonSerializer.Deserialize<Receipt>(bytes, Json) ?? throw new InvalidDataException("Missing recovery receipt.");
        // An empty file list is rejected because it would otherwise count as Intact, with zero of
        // zero files present.
        if (receipt.SchemaVersion != 1 || receipt.Files.Count == 0) throw new InvalidDataException("Unsupported recovery receipt.");
        var files = new List<BackupRecoveryFile>();
        foreach (var file in receipt.Files)
        {
            var path = Path.Combine(receiptDirectory, StagedFolder, file.Name);
            // A file counts as present only if it exists, has the recorded length and has the
            // recorded hash; the length test avoids hashing a file already known to differ.
            files.Add(file with { Present = File.Exists(path) && new FileInfo(path).Length == file.Bytes && await HashAsync(path, token) == file.Sha256 });
        }
        var present = files.Count(file => file.Present);
        // A recorded copy counts only while it still verifies; if it has since changed, the state
        // falls back to the staged-file count.
        var restored = receipt.RestoredDirectory is { } copy && await VerifiedAsync(copy, receipt.Files, token);
        // For example, with 3 listed files: 3 present is Intact, 1 is Partial and 0 is
        // NoStagedFiles, unless a verified copy overrides all of these.
        var state = restored ? BackupRecoveryState.RestoredCopyVerified
            : present == files.Count ? BackupRecoveryState.Intact
            : present == 0 ? BackupRecoveryState.NoStagedFiles : BackupRecoveryState.Partial;
        var explanation = state switch
        {
            BackupRecoveryState.Intact => "Every file of the backup is held intact: it can be restored as a verified copy or deleted for good.",
            BackupRecoveryState.Partial => $"Deletion was interrupted: {present} of {files.Count} files remain. The backup can no longer be restored; finish the deletion.",
            BackupRecoveryState.NoStagedFiles => "No file of the backup remains. The receipt can be finalized.",
            _ => "A verified copy was restored. The receipt can be finalized; the held files are kept until then."
        };
        // Intact allows restoring and finishing the deletion, Partial allows only finishing it,
        // and NoStagedFiles and RestoredCopyVerified allow only finalizing.
        return new BackupRecoveryPreview(receiptDirectory, receipt.CreatedUtc, Convert.ToHexString(SHA256.HashData(bytes)), receipt.OriginalName,
            receipt.ManifestSha256, receipt.RestoreDirectory, state, files,
            state == BackupRecoveryState.Intact, state is BackupRecoveryState.Intact or BackupRecoveryState.Partial,
            state is BackupRecoveryState.NoStagedFiles or BackupRecoveryState.RestoredCopyVerified, explanation);
    }

    /// <summary>Carries out one choice the preview offered, if the receipt has not changed since.</summary>
    public async Task<BackupRecoveryResult> ExecuteAsync(BackupRecoveryPreview preview, BackupRecoveryAction action, CancellationToken token = default)
    {
        var current = await PreviewAsync(preview.Directory, token);
        if (current.Fingerprint != preview.Fingerprint || current.State != preview.State)
            throw new InvalidOperationException("The recovery receipt changed since it was shown. Review it again.");
        // Reread here only for the fields that the actions need.
        var receipt = JsonSerializer.Deserialize<Receipt>(await File.ReadAllBytesAsync(Path.Combine(preview.Directory, ReceiptName), token), Json)!;
        switch (action)
        {
            case BackupRecoveryAction.RestoreCopy when current.CanRestore:
                // The check covers both a folder and a plain file at that path.
                if (Directory.Exists(receipt.RestoreDirectory) || File.Exists(receipt.RestoreDirectory))
                    throw new IOException("The restore folder already exists; existing data is never replaced.");
                foreach (var file in receipt.Files)
                {
                    var target = Path.Combine(receipt.RestoreDirectory, file.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // File.Copy without overwrite also throws if a target appears meanwhile; the
                    // staged files stay in place either way.
                    File.Copy(Path.Combine(preview.Directory, StagedFolder, file.Name), target);
                }
                if (!await VerifiedAsync(receipt.RestoreDirectory, receipt.Files, token))
                    throw new InvalidDataException("The restored copy differs from the receipt.");
                // Recording the copy makes the next preview RestoredCopyVerified, which offers
                // only finalizing.
                await WriteReceiptAsync(preview.Directory, receipt with { RestoredDirectory = receipt.RestoreDirectory }, token);
                return new(action, preview.Directory, receipt.RestoreDirectory, 0, null);
            case BackupRecoveryAction.FinishDeletion when current.CanFinishDeletion:
                long removed = 0;
                string? interrupted = null;
                foreach (var file in current.Files.Where(file => file.Present))
                {
                    // The first failure stops the loop. The byte count covers only files actually
                    // deleted: with 10, 20 and 30 byte files and the second delete failing,
                    // removed is 10.
                    try { File.Delete(Path.Combine(preview.Directory, StagedFolder, file.Name)); removed += file.Bytes; }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { interrupted = file.Name + ": " + error.Message; break; }
                }
                // Rewriting the unchanged receipt flushes it, so the result reports a durable state.
                await WriteReceiptAsync(preview.Directory, receipt, token);
                return new(action, preview.Directory, null, removed, interrupted);
            case BackupRecoveryAction.FinalizeReceipt when current.CanFinalize:
                // The recursive delete removes the receipt together with any staged files, and the
                // result reports the restored folder if there was one.
                Directory.Delete(preview.Directory, true);
                return new(action, preview.Directory, receipt.RestoredDirectory, 0, null);
            default:
                // Reached when the action is unknown or its Can flag is false for the current
                // state.
                throw new InvalidOperationException("This recovery choice is not offered for the receipt's state.");
        }
    }

    /// <summary>
    /// Checks only the listed files; extra files in the directory do not affect the result.
    /// </summary>
    private static async Task<bool> VerifiedAsync(string directory, IReadOnlyList<BackupRecoveryFile> files, CancellationToken token)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(directory, file.Name);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || await HashAsync(path, token) != file.Sha256) return false;
        }
        return true;
    }

    /// <summary>Temporary file, flushed to disk, then moved over the receipt.</summary>
    private static async Task WriteReceiptAsync(string directory, Receipt receipt, CancellationToken token)
    {
        // The temporary file sits in the same folder, so the final move replaces receipt.json by
        // renaming it.
        var temporary = Path.Combine(directory, "." + ReceiptName + ".tmp");
        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, receipt, Json, token);
            // The content reaches the disk before the move, so receipt.json is never replaced by a
            // partly written file.
            output.Flush(flushToDisk: true);
        }
        File.Move(temporary, Path.Combine(directory, ReceiptName), overwrite: true);
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        // Uppercase hex; every comparison is ordinal string equality, so all stored hashes must
        // come from this method.
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token));
    }
}
