/*
 * Caches one replay-archive inspection per archive path as a JSON shard named by the SHA-256 of
 * the full path, so a verified result can be reused without re-inspecting. A shard is served only
 * when its version, the instrument-definitions hash, the file stamp of the database and its "-wal"
 * file, and the descriptor's identity fields all still match the caller's preview. Saving writes
 * to a unique temporary file, re-checks the stamp, then replaces the shard and trims the directory
 * by last access time. Load and save swallow I/O, permission and JSON failures (save also swallows
 * cancellation), so a skipped shard only costs a fresh inspection.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Domain;
using DorneRa.Application.Services;

namespace DorneRa.Persistence;

/// <summary>Immutable forensic summary keyed by descriptor, stamp and schema. Weakening or missing shards are exact.</summary>
public sealed class ReplayInspectionCache(string directory, IReadOnlyList<ReplayInstrument> definitions)
{
    private string _directory = directory;
    /// <summary>
    /// Shared size cap: a larger shard is neither read nor written.
    /// </summary>
    private const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Hashes the serialized instrument definitions, so changing any definition makes every
    /// existing shard mismatch on load.
    /// </summary>
    private readonly string _definitions = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(definitions)));

    /// <summary>
    /// The stamp covers the database and its "-wal" file, each as "length:ticks" or "missing"; a
    /// database whose WAL file does not exist yields "length:ticks|missing".
    /// </summary>
    public static string Stamp(string path) => string.Join('|', new[] { path, path + "-wal" }.Select(file =>
    {
        var info = new FileInfo(file);
        return info.Exists ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}" : "missing";
    }));

    /// <summary>
    /// File name is 64 uppercase hex characters plus ".json", so one archive path maps to exactly
    /// one shard.
    /// </summary>
    private string CachePath(string path) => Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Path.GetFullPath(path)))) + ".json");

    /// <summary>Returns a semantic copy so a complete inspection cannot serve raw JSON to a different release-gate profile.</summary>
    public async Task<Inspection?> TryLoadAsync(ReplayArchiveDescriptor preview, CancellationToken token)
    {
        try
        {
            string path = CachePath(preview.Path);
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes) return null;
            string stamp = Stamp(preview.Path);
            var entry = JsonSerializer.Deserialize<Entry>(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false));
            var descriptor = entry?.Inspection?.Descriptor;
            // The stamp is computed again after deserializing, rejecting a shard whose source
            // changed during the read; a 64-character fingerprint excludes preview descriptors,
            // whose 30-character marker never matches.
            if (entry is null || descriptor is null || entry.Inspection.Coverage is not { Instruments: not null } || entry.Inspection.Figures is null || entry.Version is not 1 ||
                entry.Definitions != _definitions || entry.Stamp != stamp || Stamp(preview.Path) != stamp ||
                descriptor.Path != preview.Path || descriptor.LastSequence != preview.LastSequence || descriptor.Kind != preview.Kind ||
                descriptor.MergeIdentity != preview.MergeIdentity || descriptor.SourceFingerprint is not { Length: 64 } ||
                entry.Inspection.Figures.Any(figure => figure is null) ||
                entry.Inspection.Coverage.Instruments.Any(instrument => instrument is null)) return null;
            // Refreshing the access time marks this shard as recently used, which the eviction
            // pass in SaveAsync sorts by.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow); return entry.Inspection;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    /// <summary>A cache shard is an opportunistic verification receipt. Durable audit and critical evidence own the same
    /// cancellation token: a cooperative checkpoint must not lose those committed facts merely because the shard was skipped.</summary>
    public async Task SaveAsync(Inspection inspection, string inspectedStamp, CancellationToken token)
    {
        // Skips preview descriptors and anything whose source changed since it was inspected.
        if (inspection.Descriptor.SourceFingerprint is not { Length: 64 } || Stamp(inspection.Descriptor.Path) != inspectedStamp) return;
        string? temporary = null;
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Entry(1, inspectedStamp, _definitions, inspection));
            if (bytes.Length > MaximumBytes) return; Directory.CreateDirectory(_directory);
            string path = CachePath(inspection.Descriptor.Path); temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, bytes, token).ConfigureAwait(false);
            // Checking the stamp again just before the overwrite keeps a result from being
            // published for a source modified while the temporary file was written.
            if (Stamp(inspection.Descriptor.Path) != inspectedStamp) return; File.Move(temporary, path, true); File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            // Most recently accessed shards come first, so the one just saved is normally kept;
            // the running total includes deleted files, so once 256 files or 64 MiB is passed
            // every later file is deleted, e.g. 300 shards of 100 KiB lose the oldest 44 by count.
            long total = 0; int count = 0; foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("*.json").OrderByDescending(file => file.LastAccessTimeUtc))
                { total += file.Length; if (++count > 256 || total > 64L * 1024 * 1024) try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) { }
        finally { if (temporary is not null) try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>A complete immutable truth receipt: capture identity, outer coverage and event-derived figures.</summary>
    public sealed record Inspection(ReplayArchiveDescriptor Descriptor, ReplayCoverageReport Coverage,
        IReadOnlyList<ReplayCoverageAnalyzer.InstrumentProgress> Figures);
    /// <summary>
    /// Version must be 1 for TryLoadAsync to accept the entry.
    /// </summary>
    private sealed record Entry(int Version, string Stamp, string Definitions, Inspection Inspection);
}
