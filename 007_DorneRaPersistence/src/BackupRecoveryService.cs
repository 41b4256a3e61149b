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
    /// The constructor is internal, so only this assembly can build a preview and decide which
    /// actions it offers.
    /// </summary>
    internal BackupRecoveryPreview(string directory, DateTimeOffset createdUtc,
        string fingerprint, string originalName, string manifestSha256, string restoreDirectory,
        BackupRecoveryState state, IEnumerable<BackupRecoveryFile> files,
        bool canRestore, bool canFinishDeletion, bool canFinalize, string explanation)
    {
        Directory = directory; CreatedUtc = createdUtc; Fingerprint = fingerprint;
        OriginalName = originalName; ManifestSha256 = manifestSha256;
        RestoreDirectory = restoreDirectory; State = state;
        // Files are copied into an array before wrapping, so later changes to the caller's
        // sequence do not show through.
        Files = Array.AsReadOnly(files.ToArray()); CanRestore = canRestore;
        CanFinishDeletion = canFinishDeletion; CanFinalize = canFinalize;
        Explanation = explanation;
    }
    public string Directory { get; }
    public DateTimeOffset CreatedUtc { get; }
    public string Fingerprint { get; }
    public string OriginalName { get; }
    public string ManifestSha256 { get; }
    public string RestoreDirectory { get; }
    public BackupRecoveryState State { get; }
    public IReadOnlyList<BackupRecoveryFile> Files { get; }
    /// <summary>
    /// These three flags are taken as given; nothing here checks them against State.
    /// </summary>
    public bool CanRestore { get; }
    public bool CanFinishDeletion { get; }
    public bool CanFinalize { get; }
    public string Explanation { get; }
}

/// <summary>Returned only after the receipt has been durably committed.</summary>
public sealed record BackupRecoveryResult(
    BackupRecoveryAction Action, string ReceiptDirectory,
    string? RestoredDirectory, long BytesRemovedThisAttempt, string? Interrupted);
