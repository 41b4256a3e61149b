/*
 * Copies SQLite recording files into a new archive directory and re-verifies such an archive
 * later. CreateAsync backs up each source into a staging directory beside the destination and
 * switches each copy to a rollback journal. It then validates each copy and records its size,
 * SHA-256 and replay metadata in a JSON manifest. Before renaming the stage to the destination, it
 * runs InspectAsync on the stage. InspectAsync checks every listed file against the manifest by
 * name, size, hash, absence of journal files, SQLite quick_check and a full event read. Both paths
 * share ValidateRecordingAsync, HashAsync and the unpooled Connection helper.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Application.Services;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
///     Creates and verifies immutable local archives of recordings.
///     Each source is first written independently with SQLite backup into a staging
///     directory and verified before it is moved into its public directory. The public
///     copy therefore contains only its manifest and independently openable recordings.
/// </summary>
public sealed class RecordingCopyStore
{
    /// <summary>
    /// File name of the manifest at the archive root; InspectAsync throws for a directory that
    /// lacks it as a regular file.
    /// </summary>
    public const string ManifestName = "dornera-recordings.json";
    /// <summary>
    /// Caps the recording count on create and inspect, and the initial definitions on inspect; 4096
    /// still fits the four-digit names 0001 to 4096.
    /// </summary>
    private const int MaximumFiles = 4096;
    /// <summary>
    /// Checked against the manifest file size before anything is deserialized.
    /// </summary>
    private const int MaximumManifestBytes = 8000000;
    /// <summary>
    /// Null means no definitions; every use substitutes an empty list.
    /// </summary>
    private readonly IReadOnlyList<ReplayInstrument>? _initialDefinitions;

    public RecordingCopyStore(IReadOnlyList<ReplayInstrument>? initialDefinitions = null)
    {
        _initialDefinitions = initialDefinitions;
    }

    // Keep JSON property names exactly stable for independently bootstrappable archives.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Returns an inspection whose recording paths point into the published destination. A count
    /// outside 1..4096, duplicate paths or an existing destination throw before anything is staged.
    /// Any later failure or cancellation deletes the stage in the finally block.
    /// </summary>
    public async Task<RecordingCopyInspection> CreateAsync(
        IReadOnlyList<string> sources,
        string destinationDirectory,
        string productVersion,
        CancellationToken token = default)
    {
        if (sources.Count is < 1 or > MaximumFiles)
            throw new ArgumentException("Select between 1 and 4096 recordings.", nameof(sources));

        // Duplicates are detected after full-path normalization and ignoring case, so a.sqlite and
        // ./A.SQLITE in the working directory count as one file.
        var files = sources.Select(Path.GetFullPath).ToArray();
        if (files.Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
            throw new ArgumentException("A recording was selected more than once.", nameof(sources));

        var destination = Path.GetFullPath(destinationDirectory);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Choose a new copy directory; existing data is never replaced.");
        var parent = Path.GetDirectoryName(destination);
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException(parent);
        // The stage shares the destination's parent, so the final Directory.Move is a rename
        // within one directory. The GUID keeps concurrent creates apart.
        var stage = Path.Combine(parent, $".dornera-recordings-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage);
        try
        {
            // Capture every manifest hash/size from the consistent database images that are
            // actually staged, not from live files that could change between preflight and copy.
            var entries = new List<RecordingCopyFile>();
            foreach (var source in files)
            {
                token.ThrowIfCancellationRequested();
                // Names follow position, not the source name: the third source becomes
                // 0003.sqlite, the exact sequence InspectAsync demands.
                var name = (entries.Count + 1).ToString("D4", CultureInfo.InvariantCulture) + ".sqlite";
                var target = Path.Combine(stage, name);
                // The source is opened read-only, and the target is created fresh inside the stage
                // by ReadWriteCreate.
                await using (var from = Connection(source, SqliteOpenMode.ReadOnly))
                await using (var to = Connection(target, SqliteOpenMode.ReadWriteCreate))
                {
                    await from.OpenAsync(token);
                    await to.OpenAsync(token);
                    // Retry the backup for up to ten seconds while a concurrently appending
                    // capture keeps the source busy or locked.
                    long started = System.Diagnostics.Stopwatch.GetTimestamp();
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // BackupDatabase is synchronous, so it runs on a pool thread; a retry
                            // repeats the backup into the same target connection.
                            await Task.Run(() => from.BackupDatabase(to), token);
                            break;
                        }
                        // Extended codes, such as 261 (busy during WAL recovery), keep the
                        // primary busy or locked code in their low byte.
                        catch (SqliteException ex) when (((ex.SqliteErrorCode & 0xff) is 5 or 6) &&
                                                          System.Diagnostics.Stopwatch.GetElapsedTime(started)
                                                          < TimeSpan.FromSeconds(10))
                        {
                            // Short pause before retrying. Once ten seconds have passed, the
                            // filter stops matching and the exception escapes, ending the whole
                            // create.
                            await Task.Delay(50, token);
                        }
                    }
                    using var command = to.CreateCommand();
                    command.CommandText = "PRAGMA journal_mode=DELETE";
                    if (!string.Equals(Convert.ToString(await command.ExecuteScalarAsync(token)),
                            "delete", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Could not make the recording copy independent of its write journal.");
                }

                token.ThrowIfCancellationRequested();
                // Taken after the backup, so it never follows the manifest's CreatedUtc set below,
                // as InspectAsync requires.
                var captured = DateTimeOffset.UtcNow;
                // Validation runs on the staged copy, so the recorded metadata describes exactly
                // the bytes hashed next.
                var validated = await ValidateRecordingAsync(
                    target,
                    _initialDefinitions ?? [],
                    token);
                entries.Add(new RecordingCopyFile(
                    name,
                    Path.GetFileName(source),
                    new FileInfo(target).Length,
                    await HashAsync(target, token),
                    captured,
                    validated.Kind,
                    validated.EventCount,
                    validated.LastSequence,
                    validated.StartUtc,
                    validated.EndUtc,
                    validated.HasReceptionOrder,
                    validated.SourceRecordingId));
            }

            // Schema version 1 is the only version InspectAsync accepts.
            var manifest = new RecordingCopyManifest(
                1,
                productVersion,
                DateTimeOffset.UtcNow,
                entries,
                // Initial definitions are carried only when a recording lacks reception order.
                entries.Any(f => !f.HasReceptionOrder)
                    ? _initialDefinitions ?? []
                    : []);
            // CreateNew fails rather than overwriting an existing manifest.
            await using (var output = new FileStream(
                             Path.Combine(stage, ManifestName),
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, manifest, JsonOptions, token);
            }

            // Verify the exact staged representation.
            var inspection = await InspectAsync(stage, token);
            token.ThrowIfCancellationRequested();
            // Move is the final publication step: failed validation deletes the complete stage
            // and cannot leave a disguised half-standalone archive in its public location.
            Directory.Move(stage, destination);
            // Inspection paths point into the stage, which is gone after the move. Each path is
            // rebuilt from its file name, so stage/0002.sqlite becomes destination/0002.sqlite.
            return new RecordingCopyInspection(
                destination,
                manifest,
                inspection.Recordings.Select(d => d with
                {
                    Path = Path.Combine(destination, Path.GetFileName(d.Path))
                }).ToArray());
        }
        finally
        {
            // After a successful move the stage no longer exists and nothing is deleted; on any
            // exception the partial stage is removed recursively.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Verifies an archive directory against its manifest and returns descriptors in manifest
    /// order. Failures surface as exceptions, mostly InvalidDataException.
    /// </summary>
    public async Task<RecordingCopyInspection> InspectAsync(string directory,
        CancellationToken token = default)
    {
        var root = Path.GetFullPath(directory);
        var manifestPath = Path.Combine(root, ManifestName);
        RequireRegularFile(manifestPath);
        if (new FileInfo(manifestPath).Length > MaximumManifestBytes)
            throw new InvalidDataException("Recording manifest is too large.");

        RecordingCopyManifest? manifest;
        await using (var input = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            manifest = await JsonSerializer.DeserializeAsync<RecordingCopyManifest>(input, JsonOptions, token);
        if (manifest is null)
            throw new InvalidDataException("Missing recording manifest.");
        // A default CreatedUtc means the JSON left it unset. The file count must fall in the same
        // 1..4096 range that CreateAsync enforces.
        if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.ProductVersion) ||
            manifest.CreatedUtc == default ||
            manifest.Files is null ||
            manifest.Files.Count is < 1 or > MaximumFiles)
            throw new InvalidDataException("Unsupported or incomplete recording manifest.");
        // Definitions must be present, though they may be empty. Each one needs every part
        // non-null, and stable keys must be unique ignoring case.
        if (manifest.InitialDefinitions is null ||
            manifest.InitialDefinitions.Count > MaximumFiles ||
            manifest.InitialDefinitions.Any(d =>
                d is null || d.Instrument is null || d.Preferences is null ||
                string.IsNullOrWhiteSpace(d.Instrument.StableKey)) ||
            manifest.InitialDefinitions.Select(d => d.Instrument.StableKey)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != manifest.InitialDefinitions.Count)
            throw new InvalidDataException("Invalid initial instrument context in recording manifest.");
        var descriptors = new List<ReplayArchiveDescriptor>();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];
            // The name must match its position, so index 0 must be 0001.sqlite. The hash must be
            // 64 hex characters, the length of a 32-byte SHA-256 digest. The capture time must not
            // follow the manifest time, and SourceName must be a bare file name.
            if (entry is null ||
                entry.Name != (i + 1).ToString("D4", CultureInfo.InvariantCulture) + ".sqlite" ||
                entry.Bytes <= 0 ||
                entry.Sha256 is null || entry.Sha256.Length != 64 ||
                !entry.Sha256.All(Uri.IsHexDigit) ||
                entry.CapturedUtc == default || entry.CapturedUtc > manifest.CreatedUtc ||
                string.IsNullOrWhiteSpace(entry.SourceName) ||
                Path.GetFileName(entry.SourceName) != entry.SourceName)
                throw new InvalidDataException("Invalid recording entry or path in manifest.");
            // Because Name is fixed to the numbered pattern, the combined path sits directly under
            // root.
            var path = Path.Combine(root, entry.Name);
            RequireRegularFile(path);
            // Size is compared first, so a wrong-sized file fails before hashing. The hash
            // comparison ignores case because HashAsync yields upper-case hex.
            if (new FileInfo(path).Length != entry.Bytes ||
                !entry.Sha256.Equals(await HashAsync(path, token), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Recording bytes differ from the manifest: {entry.Name}");
            // SQLite would read or roll back such companion files on open, so their presence means
            // the hashed bytes are not the whole database state.
            if (File.Exists(path + "-wal") || File.Exists(path + "-journal"))
                throw new InvalidDataException($"Recording copy has an unexpected write journal: {entry.Name}");

            // The file is hashed again after validation, so a change made while validating is also
            // caught.
            var recording = await ValidateRecordingAsync(path, manifest.InitialDefinitions, token);
            if (recording.Kind != entry.Kind || recording.EventCount != entry.Events ||
                recording.LastSequence != entry.LastSequence ||
                recording.StartUtc != entry.StartUtc || recording.EndUtc != entry.EndUtc ||
                recording.HasReceptionOrder != entry.HasReceptionOrder ||
                recording.SourceRecordingId != entry.SourceRecordingId ||
                !entry.Sha256.Equals(await HashAsync(path, token), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Recording metadata or content differs from the manifest: {entry.Name}");
            descriptors.Add(recording);
        }
        // Reached only after every file has passed its own checks, with all descriptors passed
        // together.
        ReplayArchiveOrdering.Validate(descriptors);

        return new RecordingCopyInspection(root, manifest, descriptors);
    }

    /// <summary>
    /// Runs quick_check on a plain read-only connection and then reopens the file through
    /// V4ReplayArchive. It rejects an event count of zero or less and reads every event to confirm
    /// the count.
    /// </summary>
    private static async Task<ReplayArchiveDescriptor> ValidateRecordingAsync(
        string path,
        IReadOnlyList<ReplayInstrument> definitions,
        CancellationToken token)
    {
        await using (var raw = Connection(path, SqliteOpenMode.ReadOnly))
        {
            await raw.OpenAsync(token);
            using var command = raw.CreateCommand();
            command.CommandText = "PRAGMA quick_check";
            await using var reader = await command.ExecuteReaderAsync(token);
            // quick_check yields a single row "ok" on success and message rows otherwise, so
            // exactly one row equal to ok is required.
            if (!await reader.ReadAsync(token) || reader.GetString(0) != "ok" ||
                await reader.ReadAsync(token))
                throw new InvalidDataException("SQLite integrity check failed.");
        }
        // The raw connection is already disposed before the archive opens the file.
        var archive = new V4ReplayArchive();
        var descriptor = await archive.InspectAsync(path, token);
        if (descriptor.EventCount <= 0)
            throw new InvalidDataException("Recording is empty.");
        // Counting the enumerated events catches a descriptor count that does not match the stored
        // events.
        var observed = 0L;
        await foreach (var _ in archive.ReadAsync(descriptor, token))
            observed++;
        if (observed != descriptor.EventCount)
            throw new InvalidDataException("Recording event count changed during verification.");
        return descriptor;
    }

    /// <summary>
    /// With pooling off, disposing the connection closes the file. The later hashing,
    /// Directory.Move and recursive stage deletion depend on that.
    /// </summary>
    private static SqliteConnection Connection(string path, SqliteOpenMode mode) =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false
        }.ToString());

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 upper-case hex characters.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Rejects missing paths, directories and reparse points such as symbolic links, so hashing and
    /// validation read files that sit in the archive directory itself.
    /// </summary>
    private static void RequireRegularFile(string path)
    {
        if (!File.Exists(path) ||
            (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException($"A recording copy requires regular local files: {Path.GetFileName(path)}");
    }
}
