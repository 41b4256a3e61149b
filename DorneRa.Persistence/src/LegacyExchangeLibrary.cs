/*
 * Keeps a folder of imported legacy exchange copies, each a Guid-named folder holding exactly a
 * compressed source file and a JSON receipt that records its hash, size, row count and family.
 * Import reads the source again, stages both files in a ".import-" folder, flushes them, inspects
 * the staged copy under its final name, then moves it into place, so listing sees only finished
 * copies. Listing and inspection reject linked paths, stray members and any receipt that disagrees
 * with a fresh read of the source. Export re-reads the source and writes it through an atomic
 * publish.
 */
using System.Text.Json;
using DorneRa.Application.Services;
namespace DorneRa.Persistence;

/// <summary>What import records beside a copied legacy source; the folder name is the id.</summary>
public sealed record LegacyExchangeReceipt(int SchemaVersion, Guid Id, LegacyExchangeFamily Family, string OriginalName, string Sha256, long Bytes, int Rows, DateTimeOffset ImportedUtc);
/// <summary>One published copy of the legacy library: its folder and its receipt.</summary>
public sealed record LegacyExchangeEntry(string Path, LegacyExchangeReceipt Receipt);

public sealed record LegacyExchangeColumn(string Name, LegacyExchangeValueKind Kind = LegacyExchangeValueKind.Text);
public sealed record LegacyExchangeFormat(LegacyExchangeFamily Family, string Root, string Row, IReadOnlyList<LegacyExchangeColumn> Columns, string Scope);
/// <summary>
/// Holds parsed rows together with the exact compressed bytes they came from, so the hash and size
/// describe what was read, not a later state of the file.
/// </summary>
public sealed class LegacyExchangeDataset
{
    public string Path { get; }
    public string Sha256 { get; }
    public LegacyExchangeFormat Format { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; }
    public IReadOnlyList<string> ExtraColumns { get; }
    public int NonFiniteNumbers { get; }
    public long Bytes => CompressedBytes.Length;
    internal byte[] CompressedBytes { get; }
    /// <summary>
    /// Sha256 is uppercase hex of the compressed bytes, and comparing it across reads detects any
    /// change to the file. Extra column names are sorted ordinally, so their order does not depend
    /// on the order in which they were met.
    /// </summary>
    internal LegacyExchangeDataset(string path, byte[] bytes, LegacyExchangeFormat format, List<IReadOnlyDictionary<string, string>> rows, IEnumerable<string> extras, int nonFiniteNumbers)
    { Path = path; CompressedBytes = bytes; Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)); Format = format; Rows = rows.AsReadOnly(); ExtraColumns = Array.AsReadOnly(extras.Order(StringComparer.Ordinal).ToArray()); NonFiniteNumbers = nonFiniteNumbers; }
}
public sealed class LegacyExchangeLibrary(string directory)
{
    public const string SourceName = "source.xml.zip";
    public const string ReceiptName = "receipt.json";
    /// <summary>
    /// Disallowing unmapped members makes a receipt with any unknown property fail to deserialize
    /// instead of being silently accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, WriteIndented = true };
    /// <summary>
    /// Only the parent directory goes through ResolvePath; the last segment is kept as written, so
    /// RequirePlain can still examine it.
    /// </summary>
    public string DirectoryPath { get; } = CanonicalBoundary(directory);
    public const string FolderName = "legacy-exchanges";
    /// <summary>
    /// Matches exactly three '/'-separated segments: this folder, a 32-character Guid in N form,
    /// and one of the two member names. Staging folders, deeper paths and backslash separators all
    /// fail.
    /// </summary>
    public static bool IsMemberPath(string relative) =>
        relative.Split('/') is [FolderName, { Length: 32 } id, var name]
        && Guid.TryParseExact(id, "N", out _)
        && name is SourceName or ReceiptName;
    /// <summary>
    /// A missing root yields an empty list, and a root that is a file throws. Every entry must be a
    /// plain directory named by a Guid or by ".import-" plus a Guid; anything else throws instead
    /// of being skipped. Staging folders are checked but not returned.
    /// </summary>
    public static IReadOnlyList<string> PublishedDirectories(string root)
    {
        root = CanonicalBoundary(root);
        if (!Directory.Exists(root))
        {
            if (File.Exists(root)) throw new IOException("The legacy library path is a file.");
            return [];
        }
        RequirePlain(root);
        var result = new List<string>();
        foreach (var item in Directory.EnumerateFileSystemEntries(root))
        {
            RequirePlain(item);
            var name = Path.GetFileName(item);
            // ".import-" is 8 characters, so name[8..] is the Guid part of a staging folder.
            if (!Directory.Exists(item) ||
                (!name.StartsWith(".import-", StringComparison.Ordinal) && !Guid.TryParseExact(name, "N", out _)) ||
                (name.StartsWith(".import-", StringComparison.Ordinal) && !Guid.TryParseExact(name[8..], "N", out _)))
            {
                throw new InvalidDataException("Unexpected legacy library member: " + name);
            }
            if (!name.StartsWith(".import-", StringComparison.Ordinal))
            {
                result.Add(item);
                // The check runs after each add, so it throws when a 10,001st published copy is
                // found.
                if (result.Count > 10000) throw new InvalidDataException("Legacy library exceeds 10,000 copies.");
            }
        }
        return result.Order(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Each copy is fully inspected, including a re-read of its source, so one damaged copy fails
    /// the whole listing. Results come back newest first.
    /// </summary>
    public async Task<IReadOnlyList<LegacyExchangeEntry>> ListAsync(CancellationToken token = default)
    {
        var entries = new List<LegacyExchangeEntry>();
        foreach (var folder in PublishedDirectories(DirectoryPath))
        {
            var inspected = await InspectAsync(folder, token);
            entries.Add(new(folder, inspected.Receipt));
        }
        return entries.OrderByDescending(entry => entry.Receipt.ImportedUtc).ToArray();
    }
    public static async Task<(LegacyExchangeReceipt Receipt, LegacyExchangeDataset Dataset)> InspectAsync(string path, CancellationToken token = default)
    {
        path = CanonicalBoundary(path);
        RequirePlain(path);
        // The folder name is the identity and must equal receipt.Id later.
        if (!Guid.TryParseExact(Path.GetFileName(path), "N", out var id)) throw new InvalidDataException("Invalid legacy copy identity.");
        var entries = Directory.GetFileSystemEntries(path);
        foreach (var item in entries) RequirePlain(item);
        // Requires exactly the two expected files and no subdirectories.
        if (entries.Any(Directory.Exists) || !entries.Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal).SetEquals([SourceName, ReceiptName]))
            throw new InvalidDataException("Legacy copy contains missing or unexpected files.");
        var receiptFile = Path.Combine(path, ReceiptName);
        // Checking the length first limits the receipt read to 16 KiB.
        if (new FileInfo(receiptFile).Length > 16 * 1024) throw new InvalidDataException("Oversized legacy receipt.");
        // The receipt bytes are read once before and once after the source read; comparing them
        // catches a receipt that is rewritten during inspection.
        var before = await File.ReadAllBytesAsync(receiptFile, token);
        var receipt = JsonSerializer.Deserialize<LegacyExchangeReceipt>(before, Json) ?? throw new InvalidDataException("Missing legacy receipt.");
        // Version must be 1, the counts must lie within the reader's limits, the import time must
        // be set and the hash must be 64 hex digits.
        if (receipt.SchemaVersion != 1 || receipt.Id != id || !Enum.IsDefined(receipt.Family) || string.IsNullOrWhiteSpace(receipt.OriginalName) ||
            receipt.OriginalName.Length > 1024 || receipt.Bytes is <= 0 or > LegacyExchangeReader.MaximumCompressedBytes || receipt.Rows is < 0 or > LegacyExchangeReader.MaximumRows ||
            receipt.ImportedUtc == default || receipt.Sha256 is null || receipt.Sha256.Length != 64 || receipt.Sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Invalid legacy receipt.");
        var dataset = await LegacyExchangeReader.ReadAsync(Path.Combine(path, SourceName), receipt.Family, token);
        var after = await File.ReadAllBytesAsync(receiptFile, token);
        // The hash comparison is ordinal, so it matches the uppercase form that ImportAsync
        // writes.
        if (receipt.Sha256 != dataset.Sha256 || receipt.Bytes != dataset.CompressedBytes.Length || receipt.Rows != dataset.Rows.Count || !before.SequenceEqual(after))
            throw new IOException("The legacy copy changed or differs from its receipt.");
        return (receipt, dataset);
    }
    /// <summary>
    /// The preview's own bytes are not stored; the source is read again and must hash the same as
    /// the preview, so the stored bytes are exactly the ones just checked.
    /// </summary>
    public async Task<LegacyExchangeEntry> ImportAsync(LegacyExchangeDataset preview, CancellationToken token = default, string? originalName = null)
    {
        var name = originalName ?? Path.GetFileName(preview.Path);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 1024) throw new ArgumentException("A source name of at most 1024 characters is required.", nameof(originalName));
        var current = await LegacyExchangeReader.ReadAsync(preview.Path, preview.Format.Family, token);
        if (current.Sha256 != preview.Sha256) throw new IOException("The source changed since preview. Open it again before import.");
        Directory.CreateDirectory(DirectoryPath);
        RequirePlain(DirectoryPath);
        // With 10,000 copies already present, another import is refused, which keeps the total
        // within the limit that PublishedDirectories enforces.
        if (PublishedDirectories(DirectoryPath).Count >= 10000) throw new InvalidDataException("Legacy library already contains 10,000 copies.");
        var id = Guid.NewGuid();
        // The ".import-" prefix makes PublishedDirectories accept this folder but leave it out of
        // its results.
        var staging = Path.Combine(DirectoryPath, ".import-" + id.ToString("N"));
        var target = Path.Combine(DirectoryPath, id.ToString("N"));
        bool published = false;
        // On Unix the staging folder is owner-only from the moment it is created.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(staging);
        else Directory.CreateDirectory(staging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(staging, SourceName), current.CompressedBytes, token);
            var receipt = new LegacyExchangeReceipt(1, id, current.Format.Family, name, current.Sha256, current.CompressedBytes.LongLength, current.Rows.Count, DateTimeOffset.UtcNow);
            await File.WriteAllTextAsync(Path.Combine(staging, ReceiptName), JsonSerializer.Serialize(receipt, Json), token);
            // Each file is limited to owner read and write on Unix, then flushed to disk with
            // Flush(true) before it is moved or published.
            foreach (var file in Directory.GetFiles(staging))
            {
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                using var flush = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                flush.Flush(true);
            }
            // Inspection reconstructs the final atomic member before the directory becomes visible.
            var validationRoot = Path.Combine(staging, id.ToString("N"));
            Directory.CreateDirectory(validationRoot);
            foreach (var file in Directory.GetFiles(staging)) File.Move(file, Path.Combine(validationRoot, Path.GetFileName(file)));
            // Only the exception matters here; any failure aborts before publishing, and the
            // finally block removes staging.
            await InspectAsync(validationRoot, token);
            // This is the last cancellation point; once the move succeeds the copy is visible to
            // listing.
            token.ThrowIfCancellationRequested();
            Directory.Move(validationRoot, target);
            published = true;
            return new(target, receipt);
        }
        finally
        {
            // Before publishing, staging is deleted and errors propagate. After publishing, only
            // IO and access errors from the cleanup are ignored, because the copy already exists.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, true); }
                catch (Exception cleanup) when (published && cleanup is IOException or UnauthorizedAccessException)
                {
                    // The copy is already published; leftover staging folders are skipped when listing.
                }
            }
        }
    }
    /// <summary>
    /// The destination must lie outside protectedDirectory when one is given, and outside the
    /// nearest folder above the source that contains "dornera-workstation.json".
    /// </summary>
    public static async Task ExportAsync(LegacyExchangeDataset preview, string destination, string? protectedDirectory = null, CancellationToken token = default)
    {
        if (protectedDirectory is not null)
        {
            try { AtomicFileExport.ValidateOutsideDirectory(destination, protectedDirectory); }
            catch (IOException error) { throw new IOException("Choose an export destination outside the protected data folder.", error); }
        }
        // Walks up from the source's resolved parent until the root; only the first ancestor
        // holding the marker file is checked, then the loop stops.
        for (var source = Path.GetDirectoryName(AtomicFileExport.ResolvePath(preview.Path)); source is not null; source = Path.GetDirectoryName(source))
        {
            if (File.Exists(Path.Combine(source, "dornera-workstation.json")))
            {
                try { AtomicFileExport.ValidateOutsideDirectory(destination, source); }
                catch (IOException error) { throw new IOException("Choose an export destination outside the source backup folder.", error); }
                break;
            }
        }
        // Inside the publish callback the source is re-read and compared with the preview hash,
        // written to the temporary path, then read back and compared again, so a changed source or
        // a bad write fails the export.
        await AtomicFileExport.PublishAsync(destination, async (temporary, ct) =>
        {
            var current = await LegacyExchangeReader.ReadAsync(preview.Path, preview.Format.Family, ct);
            if (current.Sha256 != preview.Sha256) throw new IOException("The source changed since preview. Open it again before export.");
            await File.WriteAllBytesAsync(temporary, current.CompressedBytes, ct);
            var check = await LegacyExchangeReader.ReadAsync(temporary, current.Format.Family, ct);
            if (check.Sha256 != preview.Sha256) throw new IOException("The exported legacy copy differs from the source.");
        }, [preview.Path], false, token);
    }
    /// <summary>
    /// Checks the path and every existing ancestor up to the root for reparse points; segments that
    /// do not exist are skipped. The loop ends when GetDirectoryName returns null at the root.
    /// </summary>
    private static void RequirePlain(string path)
    {
        for (var full = Path.GetFullPath(path); !string.IsNullOrEmpty(full); full = Path.GetDirectoryName(full))
            if ((File.Exists(full) || Directory.Exists(full)) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Legacy library members cannot use linked paths.");
    }

    /// <summary>
    /// For example, a path ending in "lib/x" resolves the full parent of "x" and appends "x"
    /// unchanged. The null-forgiving operator assumes the path is not a root.
    /// </summary>
    private static string CanonicalBoundary(string path)
    {
        var full = Path.GetFullPath(path);
        return Path.Combine(AtomicFileExport.ResolvePath(Path.GetDirectoryName(full)!), Path.GetFileName(full));
    }
}
