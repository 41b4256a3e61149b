/*
 * Merges workspace presets three ways: the local store, the cloud listing, and a journal file that
 * records, per preset id, the last revision both sides agreed on. SynchronizeAsync gathers every
 * id from all three sources and passes each to ReconcileAsync. ReconcileAsync compares both sides
 * with the journal entry, then takes the remote copy, publishes the local one, or on a double
 * change keeps the newer side and archives the other as a renamed copy. Portable strips
 * per-machine fields before hashing or upload, and WithLocalFieldsAsync puts this machine's fields
 * back onto incoming presets. The journal is rewritten after each id.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Commercial;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Synchronizes named workspace presets with the cloud. A local journal keeps
/// the last agreed revision of each preset; window layout, sound choices and
/// connection settings stay with each machine.
/// </summary>
public sealed class CloudWorkspacePresetSync
{
    /// <summary>
    /// Seen holds the revision, the hash of the portable payload and the name last agreed for a
    /// preset. Sha is null for deletions and for remote payloads that could not be read.
    /// </summary>
    internal sealed record Seen(
        long Revision,
        string? Sha,
        string? Name,
        bool Deleted);

    private const string ConflictSuffix = " (conflit)";
    /// <summary>
    /// The journal uses web defaults. Presets use a separate camelCase setting, shared by upload
    /// and hashing so that hashes stay comparable.
    /// </summary>
    private static readonly JsonSerializerOptions JournalJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions PresetJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IWorkspacePresetCloud _cloud;
    private readonly ISessionPlanStore _store;
    private readonly string _journalPath;
    private readonly Func<CancellationToken, Task<WorkspaceLayoutDocument>> _localWorkspace;
    private readonly SemaphoreSlim _sync = new(1, 1);

    public CloudWorkspacePresetSync(IWorkspacePresetCloud cloud, ISessionPlanStore store,
        string journalPath, Func<CancellationToken, Task<WorkspaceLayoutDocument>> localWorkspace)
    {
        _cloud = cloud;
        _store = store;
        _journalPath = journalPath;
        _localWorkspace = localWorkspace;
    }

    public event Action? Changed;

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout means a call made while another pass is running returns at once instead
        // of queuing.
        if (!await _sync.WaitAsync(0, cancellationToken))
            return;

        var changed = false;
        // A CloudSettingsConflictException ends the pass quietly; journal entries already saved
        // for earlier ids are kept.
        try
        {
            var remote = await _cloud.ListAsync(cancellationToken);
            // A null listing skips the pass and leaves the journal untouched.
            if (remote is null)
                return;

            var journal = await LoadJournalAsync(cancellationToken);
            // Presets with invalid ids take no part in syncing. Duplicate ids among the rest would
            // make ToDictionary throw.
            var local = (await _store.ReadPresetsAsync(cancellationToken))
                .Where(p => WorkspacePresetIdentity.IsValid(p.Id))
                .ToDictionary(p => p.Id, StringComparer.Ordinal);
            var remoteById = remote.ToDictionary(e => e.Id, StringComparer.Ordinal);
            // Including journal keys lets an id that has vanished from both sides still be
            // visited, so its journal entry can be dropped.
            var ids = local.Keys.Concat(remoteById.Keys).Concat(journal.Keys).Distinct(StringComparer.Ordinal).ToArray();

            foreach (var id in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var mine = local.GetValueOrDefault(id);
                var theirs = remoteById.GetValueOrDefault(id);
                var seen = journal.GetValueOrDefault(id);
                var (agreedSeen, mergedChanged) =
                    await ReconcileAsync(id, mine, theirs, seen, cancellationToken);
                changed |= mergedChanged;
                if (agreedSeen is null)
                    journal.Remove(id);
                else
                    journal[id] = agreedSeen;
                // Saving after every id means a later failure or cancellation keeps the results
                // already reached.
                await SaveJournalAsync(journal, cancellationToken);
            }
        }
        catch (CloudSettingsConflictException)
        {
        }
        finally
        {
            _sync.Release();
            // Raised after the semaphore is released, and only when a local preset was written or
            // deleted.
            if (changed)
                Changed?.Invoke();
        }
    }

    /// <summary>Returns the agreed Seen value for this workspace, or null when the local copy must be removed.</summary>
    private async Task<(Seen? Seen, bool Changed)> ReconcileAsync(string id, WorkspacePreset? mine,
        CloudWorkspacePresetEntry? theirs, Seen? seen, CancellationToken token)
    {
        var mineSha = mine is null ? null : Sha(Portable(mine));
        // With no journal entry, any local preset is new. With one, a missing local preset is a
        // change unless the journal already records a deletion. A present one is a change if the
        // journal says deleted, or if the hash or name differ.
        var localChanged = seen is null
            ? mine is not null
            : mine is null ? !seen.Deleted : seen.Deleted || mineSha != seen.Sha || mine.Name != seen.Name;
        // A remote entry missing while the journal has one does not count as a remote change; only
        // a differing revision does.
        var externalChanged = theirs is not null && (seen is null || theirs.Revision != seen.Revision);

        // With nothing changed, the journal entry stands. With no journal entry, the remote entry
        // becomes the agreed state without touching local data.
        if (!localChanged && !externalChanged)
            return (seen ?? (theirs is null ? null : Agreed(theirs)), false);
        if (!localChanged)
            return await TakeRemoteAsync(theirs!, mine, seen, token);
        if (!externalChanged)
            return (await PublishLocalAsync(id, mine, theirs, token), false);

        // Both changed. Modified times decide which side wins.
        if (theirs!.UpdatedAt >= (mine?.SavedAtUtc ?? DateTimeOffset.MinValue))
        {
            // Remote wins ties. A deleted local preset counts as MinValue, so remote always wins
            // then. The losing local copy is archived unless its hash equals the remote payload's
            // hash.
            var saved = false;
            if (mine is not null
                && !(theirs.Preset is JsonElement theirsData && Sha(Read(theirsData)) == mineSha))
            {
                await SaveCopyAsync(mine, token);
                saved = true;
            }
            // Changed is reported if either the archive or the remote take wrote locally.
            var remoteResult = await TakeRemoteAsync(theirs, mine, seen, token);
            return (remoteResult.Seen, remoteResult.Changed || saved);
        }

        var savedCopy = false;
        // Local wins: the remote version is archived under its own name with this machine's local
        // fields, unless the remote entry is a deletion, has no payload or has an unreadable
        // payload, in which case nothing is archived.
        if (!theirs.Deleted && theirs.Preset is { } theirsPreset)
        {
            WorkspacePreset? remoteCopy = null;
            try
            {
                // The archived copy keeps the remote name; SaveCopyAsync later appends the
                // conflict suffix.
                remoteCopy = Read(theirsPreset) with { Name = theirs.Name };
            }
            catch (JsonException)
            {
            }
            if (remoteCopy is not null)
            {
                // The archive takes this machine's connection, window and sound fields from the
                // local preset.
                var archivedRemote = await WithLocalFieldsAsync(remoteCopy, mine, token);
                await SaveCopyAsync(archivedRemote, token);
                savedCopy = true;
            }
        }
        var published = await PublishLocalAsync(id, mine, theirs, token);
        return (published, savedCopy);
    }

    private async Task<Seen?> PublishLocalAsync(string id, WorkspacePreset? mine,
        CloudWorkspacePresetEntry? theirs, CancellationToken token)
    {
        // A null mine is a local deletion. If the cloud has no entry or already records a
        // deletion, nothing is sent. Otherwise the delete carries the remote revision the decision
        // was based on.
        if (mine is null)
        {
            if (theirs is null || theirs.Deleted)
                return theirs is null ? null : Agreed(theirs);
            var deleted = await _cloud.DeleteAsync(id, theirs.Revision, token);
            return Agreed(deleted);
        }

        var portable = Portable(mine);
        // Revision 0 is sent when no remote entry exists. The journal then records the returned
        // revision and the hash of the exact portable form uploaded.
        var entry = await _cloud.PutAsync(id, mine.Name, JsonSerializer.SerializeToElement(portable, PresetJson),
            theirs?.Revision ?? 0, token);
        return new Seen(entry.Revision, Sha(portable), mine.Name, false);
    }

    /// <summary>Shared fields are portable; each device keeps its open desks, sounds and connection.</summary>
    public static WorkspacePreset Portable(WorkspacePreset preset) => preset with
    {
        Name = preset.Name.Trim(),
        Layout = CloudSynchronizedSettingsStore.ToPortableLayout(preset.Layout),
        Instruments = preset.Instruments.Select(CloudSynchronizedSettingsStore.ToPortableInstrument).ToList(),
        Preferences = preset.Preferences.ToDictionary(
            pair => pair.Key,
            pair => CloudSynchronizedSettingsStore.ToPortablePreferences(pair.Value),
            StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Uses the local preset's layout, or the current workspace when none exists. The received
    /// preset keeps its shared fields, while connection, window placement and sound paths come from
    /// this machine.
    /// </summary>
    internal async Task<WorkspacePreset> WithLocalFieldsAsync(WorkspacePreset received, WorkspacePreset? mine, CancellationToken token)
    {
        var local = mine?.Layout ?? await _localWorkspace(token);
        var layout = received.Layout with
        {
            Connection = local.Connection,
            ConnectionProfiles = local.ConnectionProfiles,
            Window = received.Layout.Window with
            {
                Width = local.Window.Width,
                Height = local.Window.Height,
                X = local.Window.X,
                Y = local.Window.Y,
                IsMaximized = local.Window.IsMaximized,
                DeskWindows = local.Window.DeskWindows,
                ReopenWindowsOnStartup = local.Window.ReopenWindowsOnStartup,
                DisplayProfileSelection = local.Window.DisplayProfileSelection,
                DebugWindowOpen = local.Window.DebugWindowOpen
            },
            Audio = received.Layout.Audio with
            {
                DefaultVoiceId = local.Audio.DefaultVoiceId,
                MarketEventSoundPath = local.Audio.MarketEventSoundPath,
                MarketAlertSoundPath = local.Audio.MarketAlertSoundPath,
                MarketBellSoundPath = local.Audio.MarketBellSoundPath,
                TradeEntrySoundPath = local.Audio.TradeEntrySoundPath,
                TradeExitWinSoundPath = local.Audio.TradeExitWinSoundPath,
                TradeExitLossSoundPath = local.Audio.TradeExitLossSoundPath
            }
        };
        // Only preference keys present in the received preset survive. A matching local entry is
        // merged in, but the instrument key always comes from the received side.
        var preferences = received.Preferences.ToDictionary(
            pair => pair.Key,
            pair =>
            {
                var localPreference = mine?.Preferences.GetValueOrDefault(pair.Key);
                return localPreference is null ? pair.Value
                    : CloudSynchronizedSettingsStore.MergePortablePreferences(pair.Value, localPreference)
                        with { InstrumentKey = pair.Value.InstrumentKey };
            },
            StringComparer.OrdinalIgnoreCase);
        return received with { Layout = layout, Preferences = preferences };
    }

    private async Task<(Seen? Seen, bool Changed)> TakeRemoteAsync(CloudWorkspacePresetEntry theirs,
        WorkspacePreset? mine, Seen? seen, CancellationToken token)
    {
        if (theirs.Deleted)
        {
            // When the store refuses a delete, the journal still records the deletion, so the next
            // pass sees the surviving local preset as a local change and publishes it.
            if (mine is null)
                return (Agreed(theirs), false);
            try
            {
                await _store.DeletePresetAsync(theirs.Id, token);
            }
            catch (InvalidOperationException)
            {
                return (new Seen(theirs.Revision, null, null, true), false);
            }
            return (Agreed(theirs), true);
        }

        try
        {
            // The id is forced to the cloud id, and the preset is normalized before local fields
            // are restored.
            var received = JsonWorkspaceLayoutStore.NormalizePreset(Read(theirs.Preset!.Value) with { Id = theirs.Id });
            var incoming = await WithLocalFieldsAsync(received, mine, token);
            // The preset's own id is excluded from the name check, so it can keep its current
            // name.
            incoming = incoming with { Name = await FreeNameAsync(theirs.Name, theirs.Id, token) };
            await _store.SavePresetAsync(incoming, token);
            // The hash is taken from the portable form of what was saved, matching how
            // ReconcileAsync hashes local presets.
            return (new Seen(theirs.Revision, Sha(Portable(incoming)), incoming.Name, false), true);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // Never discard a Workspace because its cloud shape is unreadable.
            return (seen, false);
        }
    }

    /// <summary>
    /// ConflictSuffix is 10 characters, so names are cut to 66 characters. A 100-character name
    /// becomes 76 characters with the suffix, leaving room for a numbered variant. The archive gets
    /// a fresh 32-hex-digit id.
    /// </summary>
    private async Task SaveCopyAsync(WorkspacePreset preset, CancellationToken token)
    {
        // The archive does not displace a current local Workspace with the same name.
        var available = preset.Name[..Math.Min(preset.Name.Length, 80 - ConflictSuffix.Length - 4)]
            + ConflictSuffix;
        var copy = preset with
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = await FreeNameAsync(available, null, token)
        };
        await _store.SavePresetAsync(copy, token);
    }

    /// <summary>
    /// Names are compared upper-cased, so "Morning" and "morning" clash. If "Morning" is taken, the
    /// result is "Morning 2", then "Morning 3". The base is cut to 79 minus the digit count, which
    /// keeps the result within 80 characters.
    /// </summary>
    private async Task<string> FreeNameAsync(string name, string? reservedId, CancellationToken token)
    {
        var occupied = (await _store.ReadPresetsAsync(token))
            .Where(p => p.Id != reservedId).Select(p => p.Name.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
        var trimmed = name.Trim();
        var candidate = trimmed;
        for (var number = 2; occupied.Contains(candidate.ToUpperInvariant()); number++)
        {
            var digits = number.ToString();
            candidate = trimmed[..Math.Min(trimmed.Length, 79 - digits.Length)] + " " + digits;
        }
        return candidate;
    }

    /// <summary>
    /// Deletions carry no hash. Live entries hash their payload, or get null when it cannot be
    /// read.
    /// </summary>
    private static Seen Agreed(CloudWorkspacePresetEntry entry) => entry.Deleted
        ? new Seen(entry.Revision, null, null, true)
        : new Seen(entry.Revision, TrySha(entry.Preset!.Value), entry.Name, false);

    private static string? TrySha(JsonElement preset)
    {
        // The payload is normalized and made portable, as local presets are, so the hashes line
        // up. A null result never equals a local hash.
        try { return Sha(Portable(JsonWorkspaceLayoutStore.NormalizePreset(Read(preset)))); }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return null; }
    }

    /// <summary>
    /// A JSON null payload is turned into a JsonException, so it reaches the same catch blocks as
    /// malformed JSON.
    /// </summary>
    private static WorkspacePreset Read(JsonElement preset) =>
        preset.Deserialize<WorkspacePreset>(PresetJson) ?? throw new JsonException("The workspace preset is empty.");

    private static string Sha(WorkspacePreset portable)
    {
        // Name is compared separately, so identity stays out of the payload hash.
        var withoutIdentity = portable with { Id = "", Name = "" };
        // The SHA-256 digest is returned as uppercase hexadecimal.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(withoutIdentity, PresetJson)));
    }

    private async Task<Dictionary<string, Seen>> LoadJournalAsync(CancellationToken token)
    {
        // Without a journal every id counts as unseen, so any local preset is treated as new.
        if (!File.Exists(_journalPath))
            return new Dictionary<string, Seen>(StringComparer.Ordinal);
        // Journals over 4 MiB are refused before reading, and the IOException propagates out of
        // SynchronizeAsync.
        if (new FileInfo(_journalPath).Length > 4 * 1024 * 1024)
            throw new IOException("Workspace preset journal is too large.");
        var bytes = await File.ReadAllBytesAsync(_journalPath, token);
        // The dictionary is re-wrapped so lookups use ordinal keys, matching the other
        // dictionaries.
        return new Dictionary<string, Seen>(
            JsonSerializer.Deserialize<Dictionary<string, Seen>>(bytes, JournalJson) ?? new Dictionary<string, Seen>(),
            StringComparer.Ordinal);
    }

    private async Task SaveJournalAsync(Dictionary<string, Seen> journal, CancellationToken token)
    {
        var directory = Path.GetDirectoryName(_journalPath)!;
        Directory.CreateDirectory(directory);
        // Writing to a uniquely named temporary file and then moving it over the journal means a
        // failed write never leaves a half-written journal.
        var temporary = _journalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(journal, JournalJson), token);
            File.Move(temporary, _journalPath, overwrite: true);
        }
        finally
        {
            // Runs only when the write or move failed, so no temporary file is left behind.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
