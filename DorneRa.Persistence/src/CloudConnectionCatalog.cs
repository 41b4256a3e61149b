/*
 * Keeps broker connection profiles in a local JSON journal and reconciles them with a cloud
 * settings document through a three-way merge. The journal holds the local catalogue, the last
 * accepted remote baseline, its ETag, a pending flag and any conflict paths, and it is rewritten
 * to disk after each change. LoadLocalAsync must run first. SaveLocalAsync and SynchronizeAsync
 * then replace the journal under a shared gate, and a second semaphore lets only one
 * synchronization run at a time. Synchronization merges baseline, remote and local, renames
 * duplicate names, and uploads against the fetched ETag, refetching and retrying up to three times
 * when the upload hits a concurrency conflict.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Application.Commercial;
using DorneRa.Domain;

namespace DorneRa.Persistence;

public sealed class CloudConnectionCatalog(ICloudSettingsClient client, string path) : IConnectionCatalog
{
    /// <summary>
    /// _gate guards every read and replacement of _journal and the file write. _sync is only tried
    /// with a zero timeout, so an overlapping SynchronizeAsync returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1), _sync = new(1, 1);
    private Journal? _journal;
    public event Action<IReadOnlyList<BrokerConnectionProfile>>? ProfilesChanged;
    public event Action<ConnectionCatalogFailure>? SynchronizationFailed;
    /// <summary>
    /// A profile counts as conflicting when its Id text appears in any conflict path, such as the
    /// "$.profiles[id=...].name" paths added by ResolveNameCollisions. This reads _journal without
    /// taking the gate.
    /// </summary>
    public IReadOnlyList<string> ConflictingProfileNames => _journal is { } journal ? journal.Local.Profiles.Concat(journal.Baseline.Profiles).Where(profile => journal.Conflicts.Any(conflict => conflict.Contains(profile.Id.ToString(), StringComparison.OrdinalIgnoreCase))).Select(profile => profile.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : [];

    public async Task<IReadOnlyList<BrokerConnectionProfile>> LoadLocalAsync(IReadOnlyList<BrokerConnectionProfile> legacyProfiles, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_journal is null)
            {
                if (File.Exists(path))
                {
                    // The size cap is checked before any bytes are read, so an oversized file
                    // fails without being loaded.
                    if (new FileInfo(path).Length > 256 * 1024) throw new IOException("Connection catalogue is too large.");
                    var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
                    _journal = JsonSerializer.Deserialize<Journal>(bytes, JsonOptions) ?? throw new IOException("Connection catalogue is empty.");
                    // Both catalogues are validated, so a malformed file throws here rather than
                    // leaving a journal that later merges would trust.
                    Validate(_journal.Local); Validate(_journal.Baseline);
                }
                else
                {
                    var local = new Catalog { Profiles = Normalize(legacyProfiles) };
                    // On first run the baseline is empty, the ETag is a placeholder and Pending is
                    // true, so the first sync uploads the seeded profiles. The empty AccountId
                    // later routes them through ImportLegacyProfiles.
                    _journal = new Journal(local, new Catalog(), "\"0\"", true, []);
                    await PersistAsync(cancellationToken);
                }
            }
            return _journal.Local.Profiles.ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task SaveLocalAsync(IReadOnlyList<BrokerConnectionProfile> profiles, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var current = _journal ?? throw new InvalidOperationException("Load the local catalogue first.");
            var local = current.Local with { Profiles = Normalize(profiles) };
            Validate(local);
            // A local save clears recorded conflicts, which is the only way to unblock a sync
            // stopped by them.
            _journal = current with { Local = local, Pending = true, Conflicts = [] };
            // Restoring the previous journal keeps memory in line with the file when the write
            // fails.
            try { await PersistAsync(cancellationToken); }
            catch { _journal = current; throw; }
        }
        finally { _gate.Release(); }
    }

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        CloudSettingsSnapshot saved = default!;
        if (!await _sync.WaitAsync(0, cancellationToken)) return;
        try
        {
            // The fetch runs outside the gate so saves are not blocked by network calls.
            var snapshot = await client.FetchAsync(cancellationToken) ?? throw new IOException("Connection catalogue is not available on this server yet.");
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var remote = Read(snapshot.Document);
                await _gate.WaitAsync(cancellationToken);
                Catalog merged; Journal captured; IReadOnlyList<BrokerConnectionProfile> visibleProfiles;
                try
                {
                    captured = _journal ?? throw new InvalidOperationException("Load the local catalogue first.");
                    // Unresolved conflicts stop the sync and are reported through the event, not
                    // thrown.
                    if (captured.Conflicts.Length > 0) { SynchronizationFailed?.Invoke(ConnectionCatalogFailure.Conflict); return; }
                    if (remote.AccountId.Length == 0) throw new JsonException("Catalogue account is missing.");
                    // Nothing to do when there are no pending edits, the remote ETag is unchanged
                    // and the account is the same.
                    if (!captured.Pending && captured.ETag == snapshot.ETag && captured.Local.AccountId == remote.AccountId) return;
                    // On an account switch the current file is copied aside and the journal
                    // restarts from the remote document as both local and baseline, so local edits
                    // for the old account are not merged into the new one.
                    if (captured.Local.AccountId.Length > 0 && captured.Local.AccountId != remote.AccountId)
                    {
                        File.Copy(path, path + ".previous-account", true);
                        captured = new Journal(remote, remote, snapshot.ETag, false, []);
                    }
                    if (captured.Local.AccountId.Length == 0) captured = captured with { Local = ImportLegacyProfiles(captured.Local, remote, snapshot.Revision) };
                    var localMergeCatalog = captured.Local with { AccountId = remote.AccountId };
                    // Argument order is base, remote, local. The account IDs are aligned first so
                    // the account field never shows as a difference.
                    var result = PortableSettingsThreeWayMerger.Merge(ToJson(captured.Baseline with { AccountId = remote.AccountId }), ToJson(remote), ToJson(localMergeCatalog));
                    var (resolved, resolution) = ResolveNameCollisions(result.Document, remote);
                    merged = resolved;
                    var conflicts = result.ConflictPaths.Concat(resolution).ToArray();
                    // With conflicts nothing is uploaded: the merged result becomes local, remote
                    // becomes the baseline, and Pending stays true.
                    if (conflicts.Length > 0)
                    {
                        _journal = captured with { Local = merged, Baseline = remote, ETag = snapshot.ETag, Conflicts = conflicts, Pending = true };
                        await PersistAsync(cancellationToken);
                        ProfilesChanged?.Invoke(merged.Profiles.ToArray());
                        SynchronizationFailed?.Invoke(ConnectionCatalogFailure.Conflict);
                        return;
                    }
                    // captured may have been rebuilt by the account switch or legacy import, so it
                    // is stored before the upload. It is not written to disk here.
                    _journal = captured;
                }
                finally { _gate.Release(); }
                try
                {
                    // The PUT is skipped when the merge already equals the remote document. A
                    // concurrency conflict refetches and loops; after three attempts the
                    // IOException below is reported as Deferred.
                    if (JsonElement.DeepEquals(ToJson(merged), ToJson(remote))) saved = snapshot;
                    else
                        saved = await client.PutAsync(ToJson(merged), snapshot.ETag, cancellationToken);
                }
                catch (CloudSettingsConflictException)
                {
                    snapshot = await client.FetchAsync(cancellationToken) ?? throw new IOException("Connection catalogue disappeared.");
                    continue;
                }
                var accepted = Read(saved.Document);
                // The accepted document must belong to the same account the merge ran against.
                if (accepted.AccountId != remote.AccountId) throw new JsonException("Catalogue account changed during synchronization.");
                await _gate.WaitAsync(cancellationToken);
                bool changed;
                try
                {
                    var current = _journal!;
                    // This rebase uses the state the upload started from as base, the accepted
                    // document as remote, and the current local as local. Profiles saved by
                    // SaveLocalAsync while the PUT was in flight are therefore kept on top of what
                    // the server accepted.
                    var result = PortableSettingsThreeWayMerger.Merge(ToJson(captured.Local with { AccountId = accepted.AccountId }), ToJson(accepted), ToJson(current.Local with { AccountId = accepted.AccountId }));
                    var (local, resolution) = ResolveNameCollisions(result.Document, accepted);
                    // Pending stays true only if the rebased local still differs from the accepted
                    // document, for example when an edit arrived during the upload.
                    _journal = new Journal(local, accepted, saved.ETag, !JsonElement.DeepEquals(ToJson(local), ToJson(accepted)), result.ConflictPaths.Concat(resolution).ToArray());
                    // Only the profile lists are compared, so a change in the account or schema
                    // fields alone raises no event.
                    changed = !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(current.Local.Profiles, JsonOptions), JsonSerializer.SerializeToElement(local.Profiles, JsonOptions));
                    await PersistAsync(cancellationToken);
                    visibleProfiles = local.Profiles.ToArray();
                }
                finally { _gate.Release(); }
                // Listeners are invoked after the gate is released.
                if (changed) ProfilesChanged?.Invoke(visibleProfiles);
                return;
            }
            throw new IOException("Connection catalogue is changing on another computer. Synchronization will retry.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception) { SynchronizationFailed?.Invoke(ConnectionCatalogFailure.Deferred); }
        finally { _sync.Release(); }
    }

    private async Task PersistAsync(CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name lets a write never collide with a leftover file. CreateNew fails
        // rather than overwriting one.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, _journal, JsonOptions, token);
                await stream.FlushAsync(token);
                // Flush(true) forces the bytes to disk before the move, so the rename never
                // exposes a half-written journal.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static List<BrokerConnectionProfile> Normalize(IReadOnlyList<BrokerConnectionProfile> profiles) => [.. profiles.Select(profile => profile.WithStableId())];
    private static (Catalog Catalog, string[] Paths) ResolveNameCollisions(JsonElement json, Catalog remote)
    {
        var catalog = JsonSerializer.Deserialize<Catalog>(json, JsonOptions) ?? throw new JsonException("Empty catalogue.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var remoteIds = remote.Profiles.Select(profile => profile.Id).ToHashSet();
        var profiles = new List<BrokerConnectionProfile>(); var paths = new List<string>();
        // Profiles already on the server sort first, and OrderBy is stable, so they keep their
        // names and only local additions get a suffix.
        foreach (var profile in catalog.Profiles.OrderBy(profile => remoteIds.Contains(profile.Id) ? 0 : 1))
        {
            var name = profile.Name; var suffix = 2;
            while (!names.Add(name))
            {
                // For example, a second "Paper" becomes "Paper (2)". The marker " (2)" is 4
                // characters, so the base name is cut to at most 116 to stay within 120.
                var marker = $" ({suffix})"; name = profile.Name[..Math.Min(profile.Name.Length, 120 - marker.Length)] + marker; suffix++;
            }
            // Each rename is recorded as a conflict path, which stops the sync and makes the
            // profile appear in ConflictingProfileNames.
            if (name != profile.Name) paths.Add($"$.profiles[id={profile.Id}].name");
            profiles.Add(profile with { Name = name });
        }
        catalog = catalog with { Profiles = profiles }; Validate(catalog); return (catalog, [.. paths]);
    }
    private static Catalog ImportLegacyProfiles(Catalog local, Catalog remote, long revision)
    {
        // IDs of the built-in defaults. A default without a remote match is dropped when the
        // remote revision is above zero.
        var defaults = BrokerConnectionProfile.CreateDefaults().Select(profile => profile.WithStableId().Id).ToHashSet();
        var profiles = new List<BrokerConnectionProfile>();
        foreach (var profile in local.Profiles)
        {
            // An exact match on name, host, port and client id adopts the remote copy, including
            // its Id.
            var match = remote.Profiles.FirstOrDefault(other => other.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase) && other.Host.Equals(profile.Host, StringComparison.OrdinalIgnoreCase) && other.Port == profile.Port && other.ClientId == profile.ClientId);
            if (match is not null) profiles.Add(match);
            else if (revision > 0 && defaults.Contains(profile.Id)) continue;
            else if (remote.Profiles.Any(other => other.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase) && other.Id != profile.Id))
            {
                var marker = $" ({profile.Host}:{profile.Port}, {profile.ClientId})";
                profiles.Add(profile with { Name = profile.Name[..Math.Min(profile.Name.Length, Math.Max(1, 120 - marker.Length))] + marker });
            }
            else profiles.Add(profile);
        }
        return local with { Profiles = profiles };
    }
    private static JsonElement ToJson(Catalog value) => JsonSerializer.SerializeToElement(value, JsonOptions);
    /// <summary>
    /// Every remote document is validated before it is merged or accepted.
    /// </summary>
    private static Catalog Read(JsonElement value) { var catalog = JsonSerializer.Deserialize<Catalog>(value, JsonOptions) ?? throw new JsonException("Empty catalogue."); Validate(catalog); return catalog; }
    private static void Validate(Catalog value)
    {
        // The rules are: schema version 1, an account of at most 128 characters, at most 50
        // profiles, a non-empty Id, a non-blank name of at most 120 characters, a valid host, a
        // port from 1 to 65535 and a ClientId of at least 1. Ids must be unique and names unique
        // ignoring case.
        if (value.SchemaVersion != 1 || value.AccountId.Length > 128 || value.Profiles.Count > 50 || value.Profiles.Any(profile => profile.Id == Guid.Empty || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 120 || !ValidHost(profile.Host) || profile.Port is < 1 or > 65535 || profile.ClientId < 1) || value.Profiles.Select(profile => profile.Id).Distinct().Count() != value.Profiles.Count || value.Profiles.Select(profile => profile.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Profiles.Count) throw new JsonException("Invalid connection catalogue.");
    }
    private static bool ValidHost(string host) => host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse(host, out var address) && (host.Contains(':', StringComparison.Ordinal) || address.ToString() == host);
    /// <summary>
    /// Web defaults give camelCase property names. Unknown members are rejected, and nesting is
    /// limited to depth 16.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    private sealed record Catalog
    {
        public int SchemaVersion { get; init; } = 1;
        public string AccountId { get; init; } = "";
        public List<BrokerConnectionProfile> Profiles { get; init; } = [];
    }
    /// <summary>
    /// Journal is exactly what PersistAsync writes and LoadLocalAsync reads back.
    /// </summary>
    private sealed record Journal(Catalog Local, Catalog Baseline, string ETag, bool Pending, string[] Conflicts);
}
