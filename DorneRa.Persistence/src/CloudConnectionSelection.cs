/*
 * Keeps this installation's broker connection choice in a shared cloud settings document, with a
 * local JSON journal file as cache and pending-write record. ResolveAsync and PublishAsync change
 * the journal under _gate, persist it, and then queue SynchronizeAsync on a chained background
 * task. SynchronizeAsync merges the pending entry into the fetched remote document and writes it
 * back conditionally on the ETag, retrying on conflicts. The journal is loaded lazily and then
 * held in memory, and each change to it is written through PersistAsync. FlushAsync hands back the
 * tail of the background chain so callers can await queued synchronizations.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Application.Commercial;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Selects the connection settings owned by this installation. It returns before a
/// background reconciliation can complete.
/// </summary>
public sealed class CloudConnectionSelection : IConnectionSelection
{
    /// <summary>
    /// Caps both the number of installation entries WithEntry keeps and the range 1..100 that
    /// DrawUnused picks client IDs from.
    /// </summary>
    const int MaximumInstallations = 100;
    /// <summary>
    /// A journal file larger than this (256 KiB) is refused before it is read.
    /// </summary>
    const long MaximumJournalBytes = 262_144;

    readonly ICloudSettingsClient _client;
    readonly string _path;
    /// <summary>
    /// A null result makes ResolveAsync return the local options, PublishAsync do nothing and
    /// SynchronizeAsync return early.
    /// </summary>
    readonly Func<CancellationToken, Task<Guid?>> _installationId;
    readonly TimeProvider _time;
    readonly TimeSpan _firstStartCloudWait;
    /// <summary>
    /// Serializes every read and write of _journal and the journal file.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Lets only one synchronization run; a second caller returns at once instead of waiting.
    /// </summary>
    readonly SemaphoreSlim _sync = new(1, 1);
    /// <summary>
    /// Guards reassignment of _background so concurrent callers chain onto each other rather than
    /// overwrite the tail.
    /// </summary>
    readonly Lock _backgroundLock = new();
    /// <summary>
    /// Null until the first LoadJournalAsync.
    /// </summary>
    Journal? _journal;
    Task _background = Task.CompletedTask;

    public CloudConnectionSelection(
        ICloudSettingsClient client, string path, Func<CancellationToken, Task<Guid?>> installationId,
        TimeProvider? timeProvider = null, TimeSpan? firstStartCloudWait = null)
    {
        _client = client;
        _path = path;
        _installationId = installationId;
        _time = timeProvider ?? TimeProvider.System;
        _firstStartCloudWait = firstStartCloudWait ?? TimeSpan.FromSeconds(6);
    }

    public async Task<BrokerSessionOptions> ResolveAsync(
        BrokerSessionOptions local, CancellationToken cancellationToken = default)
    {
        // Without an installation ID the journal is never touched.
        if (await _installationId(cancellationToken) is not { } id) return local;

        BrokerSessionOptions resolved;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var journal = await LoadJournalAsync(cancellationToken);
            var remote = journal.Remote;
            // A not yet synchronized pending entry wins over this installation's entry in the
            // remote document.
            var pending = journal.PendingEntry ?? Own(remote, id);
            // An existing choice is applied without a new write or a background synchronization.
            if (pending is not null) return Apply(local, pending);

            // Once the account selection has been committed, it is the source of
            // truth: it is written before any client beginning that market-data
            // session can connect. Adopting the local draft instead would let a
            // durable write that failed only for a moment become this install's
            // permanent account default.
            if (remote?.Default is { } defaultChoice)
            {
                // The account default is copied with a fresh client ID not used by other
                // installations and no overrides; PendingDefault false keeps synchronization from
                // replacing Default.
                var next = Entry.From(
                    defaultChoice, DrawUnused(remote, id, Random.Shared), null, _time.GetUtcNow());
                _journal = journal with { PendingEntry = next, PendingDefault = false };
                resolved = Apply(local, next);
            }
            else if (IsPortableHost(local.Host))
            {
                // The local client ID is kept only if it passes BrokerClientIds.IsAutomatic and no
                // other installation uses it; otherwise one is drawn.
                var clientId = BrokerClientIds.IsAutomatic(local.LocalClientId)
                    && !UsedByOthers(remote, id).Contains(local.LocalClientId)
                    ? local.LocalClientId : DrawUnused(remote, id, Random.Shared);
                pending = Entry.From(local, clientId, _time.GetUtcNow());
                // With a remote document present but no default, this choice is marked to become
                // the default. Even with PendingDefault false, WithEntry sets Default when the
                // fetched document has none.
                _journal = journal with { PendingEntry = pending, PendingDefault = remote is not null };
                resolved = Apply(local, pending);
            }
            else return local;

            await PersistAsync(cancellationToken);
        }
        finally { _gate.Release(); }

        // Queued only after the gate is released, since SynchronizeAsync takes the gate itself.
        StartBackgroundSynchronization();
        return resolved;
    }

    public async Task PublishAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default)
    {
        // Only localhost or IP-literal hosts are published.
        if (!IsPortableHost(options.Host)
            || await _installationId(cancellationToken) is not { } id)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var journal = await LoadJournalAsync(cancellationToken);
            var previous = journal.PendingEntry ?? Own(journal.Remote, id);
            // A client ID passing IsAutomatic is taken as given; otherwise the previous entry's ID
            // is reused, or a new one is drawn.
            var clientId = BrokerClientIds.IsAutomatic(options.LocalClientId)
                ? options.LocalClientId : previous?.ClientId
                    ?? DrawUnused(journal.Remote, id, Random.Shared);
            var entry = Entry.From(options, clientId, _time.GetUtcNow());
            // Skips the write when nothing but UpdatedAt differs and the choice is already pending
            // as default or already is the remote default.
            if (previous is not null && entry.SameChoice(previous)
                && (journal.PendingDefault
                    || journal.Remote?.Default is { } defaultChoice && defaultChoice == entry.Choice))
            {
                return;
            }

            // Publishing always marks the entry to become the account default.
            _journal = journal with { PendingEntry = entry, PendingDefault = true };
            await PersistAsync(cancellationToken);
        }
        finally { _gate.Release(); }

        StartBackgroundSynchronization();
    }

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes overlapping calls return immediately rather than queue.
        if (!await _sync.WaitAsync(0, cancellationToken)) return;
        try
        {
            if (await _installationId(cancellationToken) is not { } id) return;
            var snapshot = await _client.FetchAsync(cancellationToken);
            if (snapshot is null) return;

            CloudSettingsSnapshot? saved = null;
            // Up to three attempts; each conflict refetches the document and reloads the journal.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var remote = Read(snapshot.Document);
                await _gate.WaitAsync(cancellationToken);
                Journal captured;
                try
                {
                    captured = await LoadJournalAsync(cancellationToken);
                    // With nothing pending, the fetched document and ETag simply replace the
                    // cached ones.
                    if (captured.PendingEntry is null)
                    {
                        _journal = captured with { Remote = remote, ETag = snapshot.ETag };
                        await PersistAsync(cancellationToken);
                        return;
                    }
                }
                finally { _gate.Release(); }

                // The gate is released during the network round trip, so Resolve or Publish may
                // replace the pending entry meanwhile; the check after the upload handles that.
                var merged = WithEntry(
                    remote, id, captured.PendingEntry, captured.PendingDefault);
                var document = JsonSerializer.SerializeToElement(merged, JsonOptions);
                try
                {
                    // The upload is conditional on the snapshot's ETag; a conflict is reported as
                    // CloudSettingsConflictException.
                    saved = await _client.PutAsync(document, snapshot.ETag, cancellationToken);
                }
                catch (CloudSettingsConflictException)
                {
                    snapshot = await _client.FetchAsync(cancellationToken)
                        ?? throw new IOException("Connection selection disappeared.");
                    continue;
                }

                await _gate.WaitAsync(cancellationToken);
                try
                {
                    var current = await LoadJournalAsync(cancellationToken);
                    // The pending entry is cleared only if it is the same instance that was
                    // uploaded with the same default flag. A newer entry stays pending for the
                    // next synchronization, while Remote and ETag still take the saved response.
                    var unchanged = ReferenceEquals(
                        current.PendingEntry, captured.PendingEntry)
                        && current.PendingDefault == captured.PendingDefault;
                    _journal = current with
                    {
                        Remote = Read(saved.Document),
                        ETag = saved.ETag,
                        PendingEntry = unchanged ? null : current.PendingEntry,
                        PendingDefault = !unchanged && current.PendingDefault
                    };
                    await PersistAsync(cancellationToken);
                    return;
                }
                finally { _gate.Release(); }
            }
            // Reached after three consecutive conflicts; the background caller traces the message.
            throw new IOException("Connection selection kept changing during synchronization.");
        }
        finally { _sync.Release(); }
    }

    public Task FlushAsync()
    {
        // Later calls chain further work onto this task, so it covers only what was queued so far.
        return _background;
    }

    private void StartBackgroundSynchronization()
    {
        using (_backgroundLock.EnterScope())
        {
            // ContinueWith runs after the previous link whatever its outcome, and Unwrap makes the
            // tail complete only when the async SynchronizeAsync finishes. Exceptions are caught
            // and traced, so the chain does not fault.
            _background = _background.ContinueWith(
                async _ =>
                {
                    try { await SynchronizeAsync(); }
                    catch (Exception exception)
                    { Trace.WriteLine("Connection selection synchronization deferred: " + exception.Message); }
                },
                TaskScheduler.Default).Unwrap();
        }
    }

    private async Task<Journal> LoadJournalAsync(CancellationToken cancellationToken)
    {
        // Once loaded, the in-memory journal is authoritative and the file is not reread.
        if (_journal is not null) return _journal;

        if (File.Exists(_path))
        {
            if (new FileInfo(_path).Length > MaximumJournalBytes)
                throw new IOException("Connection selection cache is too large.");
            var bytes = await File.ReadAllBytesAsync(_path, cancellationToken);
            // With Disallow, unknown JSON properties make deserialization throw.
            _journal = JsonSerializer.Deserialize<Journal>(bytes, JsonOptions)
                ?? throw new IOException("Connection selection cache is empty.");
            return _journal;
        }

        // First start: the journal begins with no remote document and nothing pending.
        _journal = new Journal(null, "\"0\"", null, false);
        // The fetch is bounded by _firstStartCloudWait (six seconds by default) as well as by the
        // caller's token.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(_firstStartCloudWait);
        try
        {
            var snapshot = await _client.FetchAsync(wait.Token);
            if (snapshot is not null)
                _journal = _journal with { Remote = Read(snapshot.Document), ETag = snapshot.ETag };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception)
        { Trace.WriteLine("Connection selection unavailable at first start: " + exception.Message); }
        await PersistAsync(cancellationToken);
        return _journal;
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // The journal goes to a uniquely named temporary file that then replaces the target in one
        // move; finally deletes the temporary file if the move did not happen.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(
                temporary, JsonSerializer.SerializeToUtf8Bytes(_journal, JsonOptions), cancellationToken);
            File.Move(temporary, _path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static Document Read(JsonElement element)
    {
        var document = JsonSerializer.Deserialize<Document>(element, JsonOptions)
            ?? throw new JsonException("Connection selection is empty.");
        // Only schema version 1 is accepted.
        if (document.SchemaVersion != 1)
            throw new JsonException("Unsupported connection selection schema.");
        return document;
    }

    /// <summary>
    /// The host is trimmed, then matched against localhost case-insensitively or parsed as any IP
    /// address literal.
    /// </summary>
    internal static bool IsPortableHost(string host)
        => string.Equals(host.Trim(), "localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(host.Trim(), out _);

    static Entry? Own(Document? remote, Guid id)
        => remote?.Installations.TryGetValue(id, out var own) == true ? own : null;

    /// <summary>
    /// Gathers the base client ID and every override value of each other installation.
    /// </summary>
    static HashSet<int> UsedByOthers(Document? remote, Guid id)
        => remote is null ? [] : remote.Installations
            .Where(pair => pair.Key != id)
            .SelectMany(pair => pair.Value.ClientIdOverrides.Values.Append(pair.Value.ClientId))
            .ToHashSet();

    internal static int DrawUnused(Document? remote, Guid id, Random random)
    {
        // If every ID in the range is already taken by other installations, fall
        // back to a drawn ID rather than failing first launch.
        var used = UsedByOthers(remote, id);
        // Example: if other installations use 1 through 99, unused is [100] and 100 is returned;
        // if all 100 are taken, BrokerClientIds.Draw decides.
        var unused = Enumerable.Range(1, MaximumInstallations)
            .Where(value => !used.Contains(value)).ToArray();
        return unused.Length == 0 ? BrokerClientIds.Draw(random) : unused[random.Next(unused.Length)];
    }

    internal static Document WithEntry(
        Document remote, Guid id, Entry entry, bool asDefault)
    {
        // Works on a copy, setting or replacing this installation's entry. It then drops the
        // oldest other entries by UpdatedAt until at most 100 remain; with 101 entries, the single
        // oldest other entry goes.
        var installations = new Dictionary<Guid, Entry>(remote.Installations) { [id] = entry };
        foreach (var stale in installations
            .Where(pair => pair.Key != id)
            .OrderBy(pair => pair.Value.UpdatedAt)
            .Take(Math.Max(0, installations.Count - MaximumInstallations))
            .Select(pair => pair.Key).ToArray())
        {
            installations.Remove(stale);
        }
        return remote with
        {
            Default = asDefault || remote.Default is null ? entry.Choice : remote.Default,
            Installations = installations
        };
    }

    internal static BrokerSessionOptions Apply(BrokerSessionOptions local, Entry entry)
    {
        var options = local with
        {
            ProfileId = entry.ProfileId,
            Host = entry.Host,
            Port = entry.Port,
            UseDelayedData = entry.UseDelayedData,
            AutoConnect = entry.AutoConnect,
            LocalClientId = entry.ClientId
        };
        // An empty override map becomes null; a non-empty one is copied.
        options = options with { ClientIdOverrides = entry.ClientIdOverrides.Count == 0
            ? null : new Dictionary<Guid, int>(entry.ClientIdOverrides) };
        // Example: ProfileId P with override P→7 and entry ClientId 3 gives ClientId 7 while
        // LocalClientId stays 3.
        options = options with { ClientId = options.ProfileId is { } profileId
            && entry.ClientIdOverrides.TryGetValue(profileId, out var overridden)
            ? overridden : entry.ClientId };
        return options;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    /// <summary>
    /// Remote is the last known cloud document, ETag guards the next upload, and PendingEntry with
    /// PendingDefault describes what still has to be uploaded.
    /// </summary>
    internal sealed record Journal(
        Document? Remote, string ETag, Entry? PendingEntry, bool PendingDefault);

    internal sealed record Document(
        int SchemaVersion, string? AccountId, Choice? Default,
        Dictionary<Guid, Entry> Installations);

    internal sealed record Choice(
        Guid? ProfileId, string Host, int Port, bool UseDelayedData, bool AutoConnect);

    internal sealed record Entry(
        Guid? ProfileId, string Host, int Port, bool UseDelayedData, bool AutoConnect,
        int ClientId, Dictionary<Guid, int> ClientIdOverrides, DateTimeOffset UpdatedAt)
    {
        /// <summary>
        /// Derived from the entry's fields and kept out of its JSON.
        /// </summary>
        [JsonIgnore] public Choice Choice
            => new(ProfileId, Host, Port, UseDelayedData, AutoConnect);

        /// <summary>
        /// UpdatedAt is ignored, and overrides are compared by key and value regardless of order.
        /// </summary>
        public bool SameChoice(Entry other)
            => Choice == other.Choice
                && ClientId == other.ClientId
                && ClientIdOverrides.Count == other.ClientIdOverrides.Count
                && ClientIdOverrides.All(pair => other.ClientIdOverrides.TryGetValue(
                    pair.Key, out var value) && value == pair.Value);

        /// <summary>
        /// Null overrides become an empty map, so entries never hold null.
        /// </summary>
        public static Entry From(Choice choice, int clientId, Dictionary<Guid, int>? overrides, DateTimeOffset now)
            => new(choice.ProfileId, choice.Host, choice.Port, choice.UseDelayedData,
                choice.AutoConnect, clientId, overrides ?? new Dictionary<Guid, int>(),
                now);

        public static Entry From(BrokerSessionOptions options, int clientId, DateTimeOffset now)
            => new(options.ProfileId, options.Host, options.Port, options.UseDelayedData,
                options.AutoConnect, clientId, options.ClientIdOverrides is null
                    ? [] : new Dictionary<Guid, int>(options.ClientIdOverrides), now);
    }
}
