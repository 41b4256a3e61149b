using DorneRa.Application.Commercial;
using System.Text.Json;

namespace DorneRa.Persistence;

/// <summary>
/// Keeps the local strategy profiles and the account's cloud copies in step.
///
/// Profiles travel one at a time and never overwrite blindly: a journal records what the
/// last pass agreed on for each profile, so a side counts as changed only when it differs
/// from that record. When both sides changed, the newer one stays where it is and the
/// other is kept as its own, renamed entry.
/// </summary>
public sealed class CloudStrategyProfileSync
{
    private static readonly JsonSerializerOptions JournalJson =
        new(JsonSerializerDefaults.Web);

    private readonly IStrategyProfileCloud _cloud;
    private readonly SqliteStrategyProfileStore _store;
    private readonly string _journalPath;
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>What one previous pass knew about a profile, kept per profile so the next one
    /// does not re-decide what it already settled.</summary>
    internal sealed record Seen(
        long Revision,
        string? Sha,
        string? Name,
        bool Deleted);

    private const string ConflictSuffix = " (conflit)";

    public CloudStrategyProfileSync(
        IStrategyProfileCloud cloud,
        SqliteStrategyProfileStore store,
        string journalPath)
    {
        _cloud = cloud;
        _store = store;
        _journalPath = journalPath;
    }

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // A pass must not overlap itself: it would read the two lists before the first
        // pass's writes land and decide again what the first one already settled.
        if (!await _sync.WaitAsync(0, cancellationToken))
            return;
        try
        {
            var remoteList = await _cloud.ListAsync(cancellationToken);
            // With no cloud list nothing can be compared, and the journal is left as it is.
            if (remoteList is null)
                return;

            var journal = await LoadJournalAsync(cancellationToken);
            var locals = await _store.ListAsync(cancellationToken);
            var local = locals.ToDictionary(profile => profile.Id);
            var remote = remoteList.ToDictionary(entry => entry.Id);
            // The journal keys are included so that a profile gone from both sides is still
            // visited and dropped from the journal.
            var ids = local.Keys.Concat(remote.Keys).Concat(journal.Keys).Distinct().ToArray();

            foreach (var id in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                local.TryGetValue(id, out var mine);
                remote.TryGetValue(id, out var theirs);
                journal.TryGetValue(id, out var seen);

                var agreed = await ReconcileAsync(id, mine, theirs, seen, cancellationToken);
                if (agreed is null)
                    journal.Remove(id);
                else
                    journal[id] = agreed;

                // The journal is written after every profile, so a pass stopped by cancellation or
                // a conflict keeps what the earlier profiles settled.
                await SaveJournalAsync(journal, cancellationToken);
            }
        }
        catch (CloudSettingsConflictException)
        {
            // Another device changed one of these profiles while we were reading; the next
            // pass reads the new state.
        }
        finally
        {
            _sync.Release();
        }
    }

    private async Task<Seen?> ReconcileAsync(
        Guid id,
        DorneRa.Domain.StrategyProfile? mine,
        CloudStrategyProfileEntry? theirs,
        Seen? seen,
        CancellationToken token)
    {
        // A missing local row counts as a change only when the journal last saw it alive; a
        // present row counts when it is new to the journal, revived after a delete, or differs in
        // settings hash or name.
        var localChanged = mine is null
            ? seen is not null && !seen.Deleted
            : seen is null || seen.Deleted || mine.SettingsSha256 != seen.Sha || mine.Name != seen.Name;
        // The cloud revision alone decides a remote change, so an absent cloud entry is never a
        // remote change, even when the journal remembers it.
        var remoteChanged = theirs is not null && (seen is null || theirs.Revision != seen.Revision);

        if (!localChanged && !remoteChanged)
            return seen ?? (theirs is null ? null : Agreed(theirs));
        if (!localChanged)
            return await TakeRemoteAsync(theirs!, mine, token);
        if (!remoteChanged)
            return await PublishLocalAsync(id, mine, theirs, token);

        // Both sides moved since the last pass. The newer one stays where it is; the other
        // is kept as its own entry rather than overwriting work done on that device.
        var localUpdated = mine?.UpdatedUtc ?? DateTimeOffset.MinValue;
        // Ties go to the cloud copy, and a profile deleted here dates from
        // DateTimeOffset.MinValue, so a remote edit always beats a local delete.
        if (theirs!.UpdatedAt >= localUpdated)
        {
            // The local copy is kept only when its settings would be lost, that is, when the cloud
            // entry was deleted or carries a different settings hash.
            if (mine is not null
                && (theirs.Profile is not { } remoteProfile
                    || Read(remoteProfile).SettingsSha256 != mine.SettingsSha256))
                await SaveCopyAsync(mine.Name, mine.Settings, token);
            // Passing null stops the local row from being treated as the one to update; the
            // renamed copy already holds its settings.
            return await TakeRemoteAsync(theirs, null, token);
        }

        // A remote delete that loses leaves nothing to keep, so only a live older cloud profile
        // becomes a local copy.
        if (!theirs.Deleted && theirs.Profile is { } olderProfile)
            await SaveCopyAsync(theirs.Name, Read(olderProfile).Settings, token);
        return await PublishLocalAsync(id, mine, theirs, token);
    }

    private async Task SaveCopyAsync(string name, DorneRa.Domain.StrategyProfileSettings settings, CancellationToken token)
    {
        var taken = (await _store.ListAsync(token)).Select(profile => profile.Name.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
        // The stem is cut so the suffix and a short counter fit in 80 characters; a 100-character
        // name keeps its first 66, then " (conflit)", then " 2" and so on as needed.
        var stem = name[..Math.Min(name.Length, 80 - ConflictSuffix.Length - 4)] + ConflictSuffix;
        var candidate = stem;
        // Names are compared upper-cased, so a copy never differs from an existing profile by
        // letter case alone.
        for (var number = 2; taken.Contains(candidate.ToUpperInvariant()); ++number)
            candidate = $"{stem} {number}";
        await _store.SaveAsync(candidate, settings, null, token);
    }

    private async Task<Seen> TakeRemoteAsync(CloudStrategyProfileEntry theirs, DorneRa.Domain.StrategyProfile? mine, CancellationToken token)
    {
        if (theirs.Deleted)
        {
            await _store.RemoveFromCloudAsync(theirs.Id, token);
            return Agreed(theirs);
        }
        var profile = Read(theirs.Profile!.Value) with { Id = theirs.Id, Name = theirs.Name };
        var stored = await _store.PutFromCloudAsync(profile, token);
        return new Seen(theirs.Revision, stored.SettingsSha256, theirs.Name, false);
    }

    private async Task<Seen?> PublishLocalAsync(Guid id, DorneRa.Domain.StrategyProfile? mine, CloudStrategyProfileEntry? theirs, CancellationToken token)
    {
        if (mine is null)
        {
            // Deleted here since the cloud last had it: pass the delete on, or skip it when the
            // cloud agrees (or never had it).
            return theirs is null || theirs.Deleted ? (theirs is null ? null : Agreed(theirs)) : Agreed(await _cloud.DeleteAsync(id, theirs.Revision, token));
        }
        using var parsed = JsonDocument.Parse(SqliteStrategyProfileStore.Encode(mine));
        var profile = parsed.RootElement.Clone();
        // The cloud revision is sent with the write, or 0 when the cloud has no entry, so a
        // concurrent change elsewhere fails the write instead of being overwritten.
        var published = await _cloud.PutAsync(id, mine.Name, profile, theirs?.Revision ?? 0, token);
        return new Seen(published.Revision, mine.SettingsSha256, mine.Name, false);
    }

    private static Seen Agreed(CloudStrategyProfileEntry entry)
        => entry.Deleted
            ? new Seen(entry.Revision, null, null, true)
            : new Seen(entry.Revision, Read(entry.Profile!.Value).SettingsSha256, entry.Name, false);

    private static DorneRa.Domain.StrategyProfile Read(JsonElement profile)
        => SqliteStrategyProfileStore.Decode(profile.GetRawText());

    private async Task<Dictionary<Guid, Seen>> LoadJournalAsync(CancellationToken token)
    {
        if (!File.Exists(_journalPath))
            return [];
        // Files over 4 MiB are refused before they are read into memory.
        if (new FileInfo(_journalPath).Length > 4 * 1024 * 1024)
            throw new IOException("Strategy profile journal is too large.");
        return JsonSerializer.Deserialize<Dictionary<Guid, Seen>>(
                await File.ReadAllBytesAsync(_journalPath, token),
                JournalJson)
            ?? [];
    }

    private async Task SaveJournalAsync(Dictionary<Guid, Seen> journal, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
        // Writing a uniquely named temporary file and then moving it over the journal means a
        // crash leaves either the old or the new journal, never a half-written one.
        var temporary = $"{_journalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(journal, JournalJson), token);
            File.Move(temporary, _journalPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
