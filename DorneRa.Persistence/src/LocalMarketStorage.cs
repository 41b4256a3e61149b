/*
 * Inventories the files under a local data root and treats each file plus its -wal and -shm
 * companions as one group. For each group it works out a kind, a date, a fingerprint and, for
 * market journals, whether the upload is confirmed, using the journal's identity and highest
 * sequence against cursors in cloud/market-sync.json. Cleanup runs in two phases.
 * QueueCleanupAsync checks the selection against a fresh inspection and writes a JSON plan.
 * ApplyPendingBeforeWritersAsync inspects again, deletes only groups that are still unchanged and
 * eligible, writes a result file, and either narrows or removes the plan.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// root is the data directory. today overrides the archive date. removedSources, when given,
/// returns the source ids affected by cloud deletions.
/// </summary>
public sealed class LocalMarketStorage(
    string root,
    Func<DateOnly>? today = null,
    Func<CancellationToken, Task<IReadOnlySet<Guid>>>? removedSources = null)
{
    /// <summary>
    /// Per-journal sync position, matched against the journal's recording id and its highest
    /// sequence.
    /// </summary>
    private sealed record Cursor(Guid SourceId, long Sequence);
    /// <summary>
    /// Cursors are keyed by bare file name. FirstDate and RequestedFiles decide whether a dated
    /// journal counts as current for upload.
    /// </summary>
    private sealed record SyncState(DateOnly FirstDate, Dictionary<string, Cursor> Cursors, string[]? RequestedFiles);
    /// <summary>
    /// Items keep the fingerprints seen at queue time, so the apply step can detect any change
    /// since then.
    /// </summary>
    private sealed record CleanupPlan(LocalStorageItem[] Items, bool ConfirmedOnly, bool WaitForUpload = false);
    /// <summary>
    /// Size and write time are captured once per file and feed Fingerprint.
    /// </summary>
    private sealed record FileSnapshot(string Path, long Bytes, DateTime LastWriteUtc);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These prefixes are checked after the journal test but before the cache tests, so
    /// archives/cache/session-bars-v1/x is Legacy rather than SessionCache.
    /// </summary>
    private static readonly string[] LegacyPrefixes =
    [
        "archives/replay/", "archives/cache/session-bars-v1/",
        "archives/cache/session-trades-v1/", "cache/market-index-v1/"
    ];

    // Day files are named by the archive time zone's date (the workstation zone by default).
    private DateOnly Today => today?.Invoke() ?? DateOnly.FromDateTime(
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, DorneRa.Domain.WorkspaceTimeZone.Resolve(null)).DateTime);
    private string PlanPath => Path.Combine(root, "cloud", "storage-cleanup.json");

    private string ResultPath => Path.Combine(root, "cloud", "storage-cleanup-result.json");

    public async Task<LocalStorageInventory> InspectAsync(CancellationToken token = default)
    {
        // A null state (missing, unreadable or incomplete file) makes every journal Unverified.
        var syncState = await ReadState(token).ConfigureAwait(false);
        IReadOnlySet<Guid>? removed = null;
        var removedUnavailable = false;
        if (removedSources is not null)
        {
            // Any failure other than cancellation sets removedUnavailable, which later forces
            // every journal to Unverified.
            try { removed = await removedSources(token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { removedUnavailable = true; }
        }
        // Companion files collapse onto their main file. For example, "d.sqlite-wal" drops four
        // characters to become "d.sqlite". A stray WAL with no main file still forms a group under
        // the main file's path.
        var byKey = Enumerate(root)
            .ToArray()
            .GroupBy(p => p.EndsWith(".sqlite-wal", StringComparison.Ordinal) || p.EndsWith(".sqlite-shm", StringComparison.Ordinal)
                ? p[..^4] : p, StringComparer.Ordinal);
        var items = new List<LocalStorageItem>();
        foreach (var group in byKey)
        {
            token.ThrowIfCancellationRequested();
            var key = Path.GetRelativePath(root, group.Key).Replace('\\', '/');
            var kind = Kind(key);
            var paths = new[] { group.Key, group.Key + "-wal", group.Key + "-shm" };
            var linked = paths.Any(IsLink);
            // The day comes from the bare file name. "2024-05-10.sqlite" gives 2024-05-10, and any
            // other name gives null.
            DateOnly? day = DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(group.Key), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
            Guid? sourceId = null; long? head = null; string? journalWarning = null;
            if (kind == LocalStorageKind.Journal)
                try
                {
                    (sourceId, head) = await JournalHead(group.Key, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SqliteException or IOException or FormatException or InvalidDataException)
                {
                    journalWarning = "Journal non vérifiable : " + ex.Message;
                }

            // The lookup uses only the file name, so journals with the same name in different
            // folders share one cursor.
            var cursor = syncState?.Cursors == null ? null : syncState.Cursors.GetValueOrDefault(Path.GetFileName(group.Key));
            // The cursor must belong to the same recording and lie within 0..head. A cursor ahead
            // of the journal does not count.
            var synchronized = sourceId.HasValue && cursor is not null && cursor.SourceId == sourceId
                && cursor.Sequence >= 0 && cursor.Sequence <= head;
            // A dated group is current when it is on or after FirstDate, or when it is listed by
            // name in RequestedFiles.
            var current = day is not null && syncState is not null
                && (day.Value >= syncState.FirstDate
                    || syncState.RequestedFiles?.Contains(Path.GetFileName(group.Key), StringComparer.Ordinal) == true);
            // Worked cases with head 40. A matching cursor at 40 gives Confirmed. A cursor at 30
            // falls through to Pending or NotEnrolled, depending on current. A cursor at 50 gives
            // Unverified. With no cursor, a journal whose head is 0 counts as Confirmed.
            var upload = kind != LocalStorageKind.Journal ? LocalUploadState.NotApplicable
                : journalWarning != null || syncState is null || (cursor is not null && !synchronized) ? LocalUploadState.Unverified
                : synchronized && cursor!.Sequence == head ? LocalUploadState.Confirmed
                : cursor is null && sourceId.HasValue && head == 0 ? LocalUploadState.Confirmed
                : current ? LocalUploadState.Pending : LocalUploadState.NotEnrolled;
            // A cloud deletion touching this source, or an unknown deletion list, overrides any
            // confirmation computed above.
            if (kind == LocalStorageKind.Journal
                && (removedUnavailable || (sourceId.HasValue && removed?.Contains(sourceId.Value) == true)))
            {
                upload = LocalUploadState.Unverified;
                journalWarning = removedUnavailable
                    ? "Copie cloud non vérifiable : connexion au serveur nécessaire avant libération sûre."
                    : "Cette source est concernée par une suppression cloud. Copie locale conservée, confirmation d’envoi invalidée.";
            }
            // Files are re-checked here, so files that vanished since enumeration drop out, and a
            // group left with none is skipped.
            var files = ExistingGroup(group.Key).Select(Snapshot).OfType<FileSnapshot>().ToArray();
            if (files.Length == 0) continue;
            var bytes = files.Sum(f => f.Bytes);
            // The warnings below overwrite each other, so the last matching check wins. The order
            // of precedence is link, then recent write, then unknown date, then recent day, then
            // Other.
            var warning = kind == LocalStorageKind.Other ? "Réglages, licences et files d’attente conservés." : null;
            // Day and Today are archive-day dates; with Today 2024-05-10, files dated 05-09 and later get
            // this warning. A null day compares false here.
            if (day >= Today.AddDays(-1) && kind != LocalStorageKind.Legacy)
                warning = "Aujourd’hui et hier : fichiers récents protégés (dates de l’archive).";
            if ((kind == LocalStorageKind.Journal || kind == LocalStorageKind.Projection
                 || kind == LocalStorageKind.SessionCache) && day == null) warning = "Date du fichier inconnue.";
            // The -shm file is ignored here, as it is in Fingerprint.
            if (files.Any(f => !f.Path.EndsWith("-shm", StringComparison.Ordinal)
                              && f.LastWriteUtc > DateTime.UtcNow.AddMinutes(-10)))
                warning = "Fichier actif ou modifié depuis moins de 10 minutes.";
            if (linked) warning = "Lien symbolique dans le fichier ou ses auxiliaires : groupe protégé.";
            // LastSequence is the cursor position only when synchronized, and 0 otherwise. Same
            // compares this value.
            items.Add(new LocalStorageItem(key, kind, day, bytes, Fingerprint(files), sourceId, head,
                synchronized ? cursor!.Sequence : 0, upload, warning, journalWarning));
        }
        long? available = null;
        try
        {
            // If the drive query throws an IOException, available free space stays null.
            available = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
        }
        catch (IOException)
        {
        }

        // In a descending sort a null Day compares lowest, so undated groups come last.
        return new(items.OrderByDescending(i => i.Day).ThenBy(i => i.Kind).ThenBy(i => i.Key, StringComparer.Ordinal).ToArray(),
            items.Sum(i => i.Bytes), available, root);
    }

    public async Task QueueCleanupAsync(IReadOnlyList<LocalStorageItem> selection, bool confirmedOnly,
                                        CancellationToken token = default, bool waitForUpload = false)
    {
        if (selection.Count == 0)
            throw new InvalidOperationException("Sélectionner au moins un fichier.");
        // Validation, the existence check and the plan write happen under one lock, so two queue
        // calls cannot both pass the existence check.
        await _plans.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The caller's items may be stale, so each one is compared with a fresh inspection
            // rather than trusted.
            var current = (await InspectAsync(token).ConfigureAwait(false)).Items
                .ToDictionary(static i => i.Key, StringComparer.Ordinal);
            foreach (var item in selection)
            {
                var fresh = current.GetValueOrDefault(item.Key);
                // An item passes when it still exists, matches on Same and is deletable. Under
                // confirmedOnly it must also be releasable, unless waitForUpload admits a Pending
                // journal with a known source.
                if (fresh is not null && Same(item, fresh) && fresh.CanDelete
                    && (!confirmedOnly || fresh.CanRelease
                        || (waitForUpload && fresh.Kind == LocalStorageKind.Journal
                            && fresh.SourceId is not null && fresh.UploadState == LocalUploadState.Pending)))
                    continue;
                throw new InvalidOperationException(
                    $"La sélection a changé ou contient un fichier protégé : {item.Key}. Actualiser l’inventaire.");
            }

            // Only one plan may exist at a time. This check runs after validation, so a bad
            // selection is reported first.
            if (File.Exists(PlanPath))
                throw new InvalidOperationException("Une suppression est déjà prévue. Annuler cette demande avant d’en préparer une autre.");
            // The whole selection is stored, including the fingerprints the apply step will
            // compare.
            await Write(PlanPath, new CleanupPlan(selection.ToArray(), confirmedOnly, waitForUpload), token).ConfigureAwait(false);
        }
        finally
        {
            _plans.Release();
        }
    }

    public async Task CancelCleanupAsync(CancellationToken token = default)
    {
        await _plans.WaitAsync(token).ConfigureAwait(false);
        // Deleting the plan is the whole cancellation. No result file is written.
        try { if (File.Exists(PlanPath)) File.Delete(PlanPath); }
        finally { _plans.Release(); }
    }

    /// <summary>
    /// Reads the file directly without taking the semaphore.
    /// </summary>
    public bool HasPendingCleanup => File.Exists(PlanPath);

    public async Task<string?> PendingSummaryAsync(CancellationToken token = default)
    {
        if (!File.Exists(PlanPath)) return null;
        var plan = JsonSerializer.Deserialize<CleanupPlan>(await File.ReadAllTextAsync(PlanPath, token).ConfigureAwait(false), Json);
        // The byte total comes from the sizes recorded at queue time, not from current files.
        return plan is null ? null : $"Suppression prévue au prochain démarrage : {plan.Items.Length} fichiers, {LocalStorageSize.Format(plan.Items.Sum(static i => i.Bytes))}" + (plan.ConfirmedOnly ? " · uniquement après confirmation d’envoi." : " · suppression directe, sans garantie de copie cloud.");
    }

    public async Task<string?> LastResultAsync(CancellationToken token = default)
    {
        if (!File.Exists(ResultPath)) return null;
        var result = JsonSerializer.Deserialize<LocalStorageCleanupResult>(await File.ReadAllTextAsync(ResultPath, token).ConfigureAwait(false), Json);
        // Reports the last result file, which each apply run replaces.
        return result is null ? null : $"Dernier nettoyage : {result.DeletedFiles} fichiers supprimés, {LocalStorageSize.Format(result.FreedBytes)} libérés. " + string.Join(" · ", result.Messages);
    }

    public async Task<LocalStorageCleanupResult?> ApplyPendingBeforeWritersAsync(CancellationToken token = default)
    {
        if (!File.Exists(PlanPath)) return null;
        // A plan that deserializes to null is an error here, whereas PendingSummaryAsync returns
        // null for it.
        var plan = JsonSerializer.Deserialize<CleanupPlan>(await File.ReadAllTextAsync(PlanPath, token).ConfigureAwait(false), Json)
                   ?? throw new InvalidDataException("Demande de nettoyage illisible.");
        // A fresh inspection re-applies the link, recent-write and date protections at the moment
        // of deletion.
        var current = (await InspectAsync(token).ConfigureAwait(false)).Items.ToDictionary(static i => i.Key, StringComparer.Ordinal);
        var messages = new List<string>();
        var deleted = 0; long freed = 0;
        var waiting = new List<LocalStorageItem>();
        foreach (var planned in plan.Items)
        {
            token.ThrowIfCancellationRequested();
            // An item that has already disappeared is only reported, and the other items continue.
            if (!current.TryGetValue(planned.Key, out var item)) { messages.Add("Déjà absent : " + planned.Key); continue; }
            // A journal still waiting for upload is kept for a later run rather than deleted or
            // rejected.
            if (Same(planned, item) && item.CanDelete && plan.WaitForUpload
                && item.Kind == LocalStorageKind.Journal
                && item.UploadState == LocalUploadState.Pending)
            {
                waiting.Add(planned);
                messages.Add("En attente d’envoi : " + planned.Key);
                continue;
            }
            // Upload confirmation is re-checked now, so a plan made under confirmedOnly never
            // deletes an item that has since lost CanRelease.
            if (!Same(planned, item) || !item.CanDelete || (plan.ConfirmedOnly && !item.CanRelease))
            {
                messages.Add("Conservé (modifié, protégé ou confirmation différente) : " + planned.Key); continue;
            }
            // The key maps back to a path, and the main file, -wal and -shm are deleted in that
            // order. The first failure stops the rest of that group only, and freed bytes count
            // only the files actually deleted.
            foreach (var path in ExistingGroup(Path.Combine(root, item.Key.Replace('/', Path.DirectorySeparatorChar))))
            {
                try
                {
                    var length = new FileInfo(path).Length;
                    File.Delete(path);
                    deleted++; freed += length;
                }
                catch (IOException exception) { messages.Add("Suppression interrompue : " + item.Key + " · " + exception.Message); break; }
                catch (UnauthorizedAccessException exception) { messages.Add("Suppression interrompue : " + item.Key + " · " + exception.Message); break; }
            }
        }
        var result = new LocalStorageCleanupResult(deleted, freed, messages);
        // The result is written before the plan is updated, so a run that reached this point is
        // always recorded.
        await Write(ResultPath, result, token).ConfigureAwait(false);
        if (waiting.Count > 0)
            await Write(PlanPath, plan with { Items = waiting.ToArray() }, token).ConfigureAwait(false);
        else
            File.Delete(PlanPath);
        return result;
    }

    /// <summary>
    /// Compares identity fields only. Size and write time are covered through Fingerprint, and Day
    /// is not compared.
    /// </summary>
    private static bool Same(LocalStorageItem a, LocalStorageItem b)
        => a.Key == b.Key && a.Kind == b.Kind && a.Fingerprint == b.Fingerprint
           && a.SourceId == b.SourceId && a.LastSequence == b.LastSequence;

    private async Task<SyncState?> ReadState(CancellationToken token)
    {
        try
        {
            var path = Path.Combine(root, "cloud", "market-sync.json");
            var state = File.Exists(path)
                ? JsonSerializer.Deserialize<SyncState>(await File.ReadAllTextAsync(path, token).ConfigureAwait(false), Json)
                : null;
            // A file without cursors or with a default FirstDate is treated like a missing one.
            return state?.Cursors is null || state.FirstDate == default ? null : state;
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Order matters. "archives/market/2024-05-10.sqlite" is a Journal,
    /// "archives/2024-05-10.sqlite" has exactly one slash and is a Projection, and anything else
    /// under cache/ is a QueryCache.
    /// </summary>
    private static LocalStorageKind Kind(string key)
    {
        if (key.StartsWith("archives/market/", StringComparison.Ordinal) && key.EndsWith(".sqlite", StringComparison.Ordinal))
            return LocalStorageKind.Journal;
        if (LegacyPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal))) return LocalStorageKind.Legacy;
        if (key.StartsWith("archives/cache/", StringComparison.Ordinal)) return LocalStorageKind.SessionCache;
        if (key.StartsWith("archives/", StringComparison.Ordinal) && key.Count(c => c == '/') == 1 && key.EndsWith(".sqlite", StringComparison.Ordinal))
            return LocalStorageKind.Projection;
        if (key.StartsWith("cache/", StringComparison.Ordinal)) return LocalStorageKind.QueryCache;
        if (key.StartsWith("logs/", StringComparison.Ordinal)) return LocalStorageKind.Logs;
        return LocalStorageKind.Other;
    }

    private static IEnumerable<string> Enumerate(string path)
    {
        // Junctions and symbolic links, and everything beneath them, stay out
        // of the inventory so that no external tree is enumerated.
        var attributes = Attributes(path);
        // A missing root, or a root that is itself a link, yields an empty inventory.
        if (attributes is null || (attributes.Value & FileAttributes.ReparsePoint) != 0) yield break;
        string[] entries;
        // A directory removed during the walk is skipped rather than failing the scan.
        try { entries = Directory.GetFileSystemEntries(path); }
        catch (DirectoryNotFoundException) { yield break; }
        foreach (var entry in entries)
        {
            var entryAttributes = Attributes(entry);
            // Entries that vanish between listing and inspection are skipped along with links.
            if (entryAttributes is null || (entryAttributes.Value & FileAttributes.ReparsePoint) != 0) continue;
            if ((entryAttributes.Value & FileAttributes.Directory) != 0)
                foreach (var child in Enumerate(entry)) yield return child;
            else yield return entry;
        }
    }

    private static FileAttributes? Attributes(string path)
    {
        // Returns null for a missing path instead of throwing.
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static bool IsLink(string path)
    {
        var info = new FileInfo(path);
        // LinkTarget catches symbolic links, and the attribute test catches other reparse points
        // such as junctions.
        return info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0);
    }

    private static string[] ExistingGroup(string path)
        => new[] { path, path + "-wal", path + "-shm" }.Where(p => File.Exists(p) && !IsLink(p)).ToArray();

    private static FileSnapshot? Snapshot(string path)
    {
        // Refresh makes sure the size and time are read now rather than from any earlier cached
        // state.
        var info = new FileInfo(path); info.Refresh();
        return info.Exists && info.LinkTarget is null && (info.Attributes & FileAttributes.ReparsePoint) == 0
            ? new(path, info.Length, info.LastWriteTimeUtc) : null;
    }

    /// <summary>
    /// Each entry is name:bytes:ticks, joined by "|" in main, -wal, -shm order, and the -shm time
    /// is fixed at 0. Any change in size or write time of the main file or WAL changes the hash.
    /// </summary>
    private static string Fingerprint(FileSnapshot[] files)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",
            files.Select(f => Path.GetFileName(f.Path) + ":" + f.Bytes + ":" + (f.Path.EndsWith("-shm", StringComparison.Ordinal) ? 0 : f.LastWriteUtc.Ticks))))));

    internal static async Task<(Guid SourceId, long MaxSequence)> JournalHead(string path, CancellationToken token)
    {
        // Linked groups are refused before SQLite opens anything.
        if (new[] { path, path + "-wal", path + "-shm" }.Any(IsLink))
            throw new InvalidDataException("Lien symbolique dans le journal ou ses auxiliaires.");
        // Read-only mode avoids writing to the journal. Turning pooling off releases the file
        // handle on dispose instead of keeping it in the pool.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var db = new SqliteConnection(builder.ToString());
        await db.OpenAsync(token).ConfigureAwait(false);
        // The two reads share one transaction, so the identity and the maximum sequence come from
        // the same snapshot.
        using var transaction = db.BeginTransaction(deferred: true);
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT recording_id FROM replay_identity WHERE singleton=1";
        // The identity is stored as 32 hex digits ("N" format). A missing row raises
        // InvalidDataException.
        var id = Guid.ParseExact((string)await command.ExecuteScalarAsync(token).ConfigureAwait(false)
                                 ?? throw new InvalidDataException("Identité absente."), "N");
        var max = await new ReplayBlockStore(db, transaction).MaxSequenceAsync(token).ConfigureAwait(false);
        return (id, max);
    }

    private static async Task Write<T>(string path, T data, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unique temp name means concurrent writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move overwrites the target in one step, so readers see either the old JSON or the
        // new JSON. The finally removes a leftover temp file if the write fails.
        try { await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(data, Json), token).ConfigureAwait(false); File.Move(temp, path, true); }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Held by QueueCleanupAsync and CancelCleanupAsync. Apply and the read-only members do not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _plans = new(1, 1);
}
