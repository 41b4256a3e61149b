/*
 * Builds a workstation backup folder from a data root. CreateAsync fills a hidden staging folder
 * beside the destination step by step: workspace, databases, recordings, saved backtests and
 * observations, then audio. It hashes each file into the list as soon as the file is written. It
 * then writes the manifest, hashes every listed file again, and renames the stage to the
 * destination only when all hashes still match. The stage is deleted on any failure or
 * cancellation, so the destination either appears complete or does not appear. The returned
 * inspection carries the manifest, the hash of its exact bytes and the counts gathered while
 * copying.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>Where a workstation bundle is: which step, and how many of its files are done.</summary>
public sealed record WorkstationBundleProgress(string Stage, int Completed, int Total);

/// <summary>One file of a bundle, by its path inside the bundle.</summary>
public sealed record WorkstationBundleFile(string Name, WorkstationBundleFileKind Kind, long Bytes, string Sha256);

/// <summary>The bundle manifest (<c>dornera-workstation.json</c>).</summary>
public sealed record WorkstationBundleManifest(
    int SchemaVersion,
    string ProductVersion,
    DateTimeOffset CreatedUtc,
    string? OccurrenceId,
    IReadOnlyList<WorkstationBundleFile> Files,
    IReadOnlyList<string> MissingAudio);

/// <summary>A verified bundle: its manifest and hash, its recording copy set, and what it counted.</summary>
public sealed record WorkstationBundleInspection(
    string Directory,
    WorkstationBundleManifest Manifest,
    string ManifestSha256,
    RecordingCopyInspection? Recordings,
    long ObservationEvents,
    long BacktestRuns);

/// <summary>
/// Copies one workstation into a new folder: the current workspace, every SQLite database of the
/// data root (as consistent images), the market recordings (as a verified copy set), the saved
/// backtests and strategy observations, and the sound files the workspace names. Every file is
/// hashed into the manifest and checked again before the folder is published with one move.
/// </summary>
public sealed class WorkstationBundleStore
{
    /// <summary>
    /// The manifest is not listed in its own file list; its SHA-256 is returned in the inspection
    /// instead.
    /// </summary>
    public const string ManifestName = "dornera-workstation.json";
    public const string BacktestFolder = "backtests";
    public const string ObservationFolder = "observations";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public async Task<WorkstationBundleInspection> CreateAsync(
        string root, string destination, WorkspacePreset workspace, string productVersion, string audioBaseDirectory,
        IProgress<WorkstationBundleProgress>? progress = null, CancellationToken token = default, SessionOccurrence? occurrence = null)
    {
        root = Path.GetFullPath(root);
        destination = Path.GetFullPath(destination);
        // Refusing any existing file or folder at the destination means the final Directory.Move
        // never targets existing data.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Choose a new backup directory; existing data is never replaced.");
        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // The stage is a sibling of the destination, so the final move stays within one parent
        // folder; the leading dot and the random GUID keep it apart from real backups and from
        // other runs.
        var stage = Path.Combine(parent, $".dornera-workstation-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage);
        try
        {
            var files = new List<WorkstationBundleFile>();
            var missingAudio = new List<string>();
            // AddAsync records a file already written under the stage: its forward-slash name, its
            // size and its hash at that moment, which the verification pass later compares
            // against.
            async Task AddAsync(string name, WorkstationBundleFileKind kind)
            {
                var path = Path.Combine(stage, name);
                files.Add(new(name.Replace('\\', '/'), kind, new FileInfo(path).Length, await HashAsync(path, token)));
            }

            progress?.Report(new("Workspace", 0, 1));
            await File.WriteAllBytesAsync(Path.Combine(stage, "workspace.json"), JsonSerializer.SerializeToUtf8Bytes(workspace, Json), token);
            await AddAsync("workspace.json", WorkstationBundleFileKind.Layout);

            // Only top-level *.sqlite files of the root are copied, in ordinal name order so the
            // manifest order repeats; a missing root gives an empty databases folder.
            var databases = Directory.Exists(root) ? Directory.GetFiles(root, "*.sqlite").Order(StringComparer.Ordinal).ToArray() : [];
            Directory.CreateDirectory(Path.Combine(stage, "databases"));
            for (var i = 0; i < databases.Length; i++)
            {
                progress?.Report(new("Databases", i, databases.Length));
                var name = Path.Combine("databases", Path.GetFileName(databases[i]));
                await CopyDatabaseAsync(databases[i], Path.Combine(stage, name), token);
                // Two database file names get their own kinds; every other database is a plain
                // Database entry.
                await AddAsync(name, Path.GetFileName(databases[i]) switch
                {
                    "session-desk.sqlite" => WorkstationBundleFileKind.Session,
                    "strategy-profiles.sqlite" => WorkstationBundleFileKind.StrategyProfiles,
                    _ => WorkstationBundleFileKind.Database
                });
            }

            progress?.Report(new("Recordings", 0, 1));
            var journal = Path.Combine(root, "archives", MarketJournalLocation.DirectoryName);
            var recordings = new List<string>();
            // A day file that holds only bars restored for its date, with no journal event, is not a recording.
            foreach (var file in (Directory.Exists(journal) ? Directory.GetFiles(journal, "*.sqlite") : []).Order(StringComparer.Ordinal))
                if ((await LocalMarketStorage.JournalHead(file, token)).MaxSequence > 0) recordings.Add(file);
            // copy stays null when no day file qualifies, and then neither the recordings folder
            // nor its manifest appears in the bundle.
            RecordingCopyInspection? copy = null;
            if (recordings.Count > 0)
            {
                copy = await new RecordingCopyStore().CreateAsync(recordings, Path.Combine(stage, "recordings"), productVersion, token);
                // Each file of the copy set, and then the copy set's own manifest, is hashed again
                // into this bundle's list.
                foreach (var file in copy.Manifest.Files) await AddAsync(Path.Combine("recordings", file.Name), WorkstationBundleFileKind.Recording);
                await AddAsync(Path.Combine("recordings", RecordingCopyStore.ManifestName), WorkstationBundleFileKind.RecordingManifest);
            }

            long backtests = 0, observations = 0;
            // Both folders are copied recursively in the same way and differ only in the kind they
            // record and in what they count.
            foreach (var (folder, kind) in new[] { (BacktestFolder, WorkstationBundleFileKind.StoredFile), (ObservationFolder, WorkstationBundleFileKind.Observation) })
            {
                var source = Path.Combine(root, folder);
                if (!Directory.Exists(source)) continue;
                progress?.Report(new(folder, 0, 1));
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    // Names keep the folder prefix, for example backtests/run1/summary.json, so
                    // the layout inside the stage mirrors the root.
                    var name = Path.Combine(folder, Path.GetRelativePath(source, file));
                    // Staging and temporary files of an unfinished save are not part of the bundle.
                    if (name.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith('.'))) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(stage, name))!);
                    // The stage is new, so each name is written there only once.
                    File.Copy(file, Path.Combine(stage, name));
                    await AddAsync(name, kind);
                    // A saved run is one summary; an observation file holds one frame a line.
                    if (kind == WorkstationBundleFileKind.StoredFile && Path.GetFileName(file) == "summary.json") backtests++;
                    // Observation frames are the non-empty lines of the source file: three frame
                    // lines and one blank line count 3.
                    if (kind == WorkstationBundleFileKind.Observation) observations += File.ReadLines(file).Count(line => line.Length > 0);
                }
            }

            progress?.Report(new("Audio", 0, 1));
            // Repeated references are copied once; the comparison is ordinal, so paths that differ
            // only in case count as different.
            foreach (var sound in SoundPaths(workspace).Distinct(StringComparer.Ordinal))
            {
                // Relative references resolve against audioBaseDirectory; a reference whose file
                // is absent is listed by its original text in MissingAudio and does not fail the
                // backup.
                var source = Path.IsPathFullyQualified(sound) ? sound : Path.Combine(audioBaseDirectory, sound);
                if (!File.Exists(source)) { missingAudio.Add(sound); continue; }
                // Each audio file gets a running four-digit prefix from the audio entries already
                // listed, so the third one found becomes audio/0003-bell.wav, and two sounds with
                // the same file name from different folders do not collide.
                var name = Path.Combine("audio", $"{files.Count(file => file.Kind == WorkstationBundleFileKind.Audio) + 1:D4}-{Path.GetFileName(source)}");
                Directory.CreateDirectory(Path.Combine(stage, "audio"));
                File.Copy(source, Path.Combine(stage, name));
                await AddAsync(name, WorkstationBundleFileKind.Audio);
            }

            // Schema version 1; OccurrenceId is null when no session occurrence was passed.
            var manifest = new WorkstationBundleManifest(1, productVersion, DateTimeOffset.UtcNow, occurrence?.Id, files, missingAudio);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
            await File.WriteAllBytesAsync(Path.Combine(stage, ManifestName), bytes, token);
            // Every file is hashed again from the stage before publication.
            for (var i = 0; i < files.Count; i++)
            {
                progress?.Report(new("Verification", i, files.Count));
                // A mismatch throws before the move, and the finally block then removes the stage.
                if (await HashAsync(Path.Combine(stage, files[i].Name), token) != files[i].Sha256)
                    throw new InvalidDataException("A backup file changed while the bundle was written: " + files[i].Name);
            }
            // Cancellation is checked once more just before the move, because nothing after it is
            // undone.
            token.ThrowIfCancellationRequested();
            Directory.Move(stage, destination);
            progress?.Report(new("Completed", files.Count, files.Count));
            // The returned manifest hash is computed from the same bytes written to disk, in
            // lowercase hex like every file hash.
            return new(destination, manifest, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), copy, observations, backtests);
        }
        finally
        {
            // After a successful move the stage path no longer exists, so this only removes a
            // stage that was never published.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Six paths come from the layout's audio settings and four from each preference set; blank or
    /// whitespace paths are dropped, and the caller removes duplicates.
    /// </summary>
    private static IEnumerable<string> SoundPaths(WorkspacePreset workspace)
    {
        var audio = workspace.Layout.Audio;
        IEnumerable<string> paths = [audio.MarketEventSoundPath, audio.MarketAlertSoundPath, audio.MarketBellSoundPath,
            audio.TradeEntrySoundPath, audio.TradeExitWinSoundPath, audio.TradeExitLossSoundPath];
        foreach (var sounds in workspace.Preferences.Values.Select(preferences => preferences.Audio.Sounds))
            paths = paths.Concat([sounds.PriceMovePath, sounds.QuantityMovePath, sounds.NewHighPath, sounds.NewLowPath]);
        return paths.Where(path => !string.IsNullOrWhiteSpace(path));
    }

    /// <summary>A consistent image of a live database, made independent of its write journal.</summary>
    private static async Task CopyDatabaseAsync(string source, string target, CancellationToken token)
    {
        // The source opens read-only, and pooling is off on both connections so the files are
        // closed when the connections are disposed, before the stage is moved or deleted.
        await using var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        await from.OpenAsync(token);
        await to.OpenAsync(token);
        // BackupDatabase is synchronous, so it runs on the thread pool; SQLite's online backup
        // copies a consistent image even while the live database is being written.
        await Task.Run(() => from.BackupDatabase(to), token);
        await using var command = to.CreateCommand();
        // Switching the copy out of WAL mode leaves one self-contained file, with no -wal or -shm
        // file beside it to hash or carry.
        command.CommandText = "PRAGMA journal_mode=DELETE";
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, 64 characters, the form used for every
    /// manifest entry and compared by plain string equality.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token)).ToLowerInvariant();
    }
}
