/*
 * Keeps a session plan in step between a local store and a cloud settings document that an
 * account's computers share, and records which installation is the executor. Each synchronization
 * fetches the cloud document and three-way merges its tasks with the local ones against the last
 * agreed baseline. It writes the result back under an ETag check, saves the merged tasks locally
 * and stores the accepted document, its ETag and the merged tasks as a journal file. One semaphore
 * lets only one synchronization run at a time, and Changed fires when tasks, executor or shared
 * runs differ afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Commercial;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Divides the shared desk between remote configurations, local tasks and one
/// elected executor so an account follows every logged-in computer.
/// </summary>
public sealed class CloudSessionDesk : ISessionDeskCloud {
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and MaxDepth 32 limits nesting
    /// in both the cloud document and the journal.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };
    /// <summary>
    /// Tasks go to and from JSON nodes through these options in both directions, so local and
    /// merged nodes have one shape and the DeepEquals check before saving compares like with like.
    /// </summary>
    private static readonly JsonSerializerOptions TaskJson = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Caps both the runs read from the store and the number SharedRuns keeps.
    /// </summary>
    public const int MaximumSharedRuns = 50;
    private const int MaximumSharedMessage = 500;
    private readonly ICloudSettingsClient client;
    private readonly ISessionPlanStore store;
    private readonly string journalPath;
    /// <summary>
    /// Resolved on the first synchronization and cached in _installation; while it yields null,
    /// synchronization does nothing.
    /// </summary>
    private readonly Func<CancellationToken, Task<Guid?>> installationId;
    private readonly string machineName;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _sync = new(1, 1);
    private Journal? _journal;
    private Guid? _installation;
    /// <summary>
    /// Set by DesignateThisComputerAsync and cleared only after an attempt completes, so a skipped
    /// or failed synchronization keeps the request for the next one.
    /// </summary>
    private bool _designate;

    public CloudSessionDesk(
        ICloudSettingsClient client,
        ISessionPlanStore store,
        string journalPath,
        Func<CancellationToken, Task<Guid?>> installationId,
        string machineName,
        TimeProvider? timeProvider = null) {
        this.client = client;
        this.store = store;
        this.journalPath = journalPath;
        this.installationId = installationId;
        this.machineName = machineName;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// False before the first synchronization, because the journal and installation are both still
    /// unset.
    /// </summary>
    public bool IsExecutor => _journal?.Remote?.Executor is { } executor
        && executor.InstallationId == _installation;

    public string? ExecutorName => _journal?.Remote?.Executor?.MachineName;

    /// <summary>
    /// Empty on the executor itself; other computers see the runs the executor published.
    /// </summary>
    public IReadOnlyList<SessionOccurrence> ExecutorRuns =>
        IsExecutor ? [] : _journal?.Remote?.Runs ?? [];

    public event Action? Changed;

    /// <summary>
    /// Waits for the lock instead of skipping, so the designation is written even while a
    /// background sync is running.
    /// </summary>
    public async Task DesignateThisComputerAsync(CancellationToken cancellationToken = default) {
        _designate = true;
        await SynchronizeAsync(cancellationToken, waitForRunning: true);
    }

    public Task SynchronizeAsync(CancellationToken cancellationToken = default)
        => SynchronizeAsync(cancellationToken, false);

    private async Task SynchronizeAsync(CancellationToken cancellationToken, bool waitForRunning) {
        // A zero timeout makes a plain synchronization return at once when another one holds the
        // lock.
        if (waitForRunning) await _sync.WaitAsync(cancellationToken);
        else if (!await _sync.WaitAsync(0, cancellationToken)) return;
        try {
            _installation ??= await installationId(cancellationToken);
            if (_installation is not { } installation) return;
            _journal ??= await LoadJournalAsync(cancellationToken);
            // These are captured before the loop so the end can tell whether anything visible
            // changed.
            var wasExecutor = IsExecutor;
            var executorName = ExecutorName;
            var previousRuns = _journal.Remote?.Runs;
            var saved = false;
            // An ETag conflict restarts with a fresh fetch; after three conflicts an IOException
            // is thrown.
            for (var attempt = 0; attempt < 3; attempt++) {
                var snapshot = await client.FetchAsync(cancellationToken);
                if (snapshot is null) return;
                var remote = Read(snapshot.Document);
                var plan = await store.LoadPlanAsync(cancellationToken);
                var localTasks = Tasks(plan.Tasks);
                var remoteTasks = remote.Plan?.Tasks is { } cloudTasks
                    ? new JsonArray(cloudTasks.Select(task => task.DeepClone()).ToArray())
                    : null;
                // With no cloud plan the local tasks are used as they are; without a baseline the
                // merge starts from an empty array.
                var merged = remoteTasks is null
                    ? localTasks
                    : Merge(_journal.Baseline ?? new JsonArray(), localTasks, remoteTasks);
                var executor = remote.Executor;
                // && binds tighter than ||, so this computer claims the executor role when
                // designated, or when there is no executor and at least one local task is enabled.
                // An existing executor is otherwise kept.
                if (_designate || executor is null
                    && plan.Tasks.Any(task => task.Enabled))
                    executor = new Executor(installation, machineName, _time.GetUtcNow());
                // The larger version wins: local 3 and remote 5 give 5, and a missing remote plan
                // counts as 1.
                var version = Math.Max(
                    plan.Version,
                    remote.Plan?.Version ?? 1);
                // Only the executor publishes its own runs; every other computer passes the remote
                // runs through unchanged.
                var runs = executor?.InstallationId == installation
                    ? SharedRuns(await store.ReadRunsAsync(MaximumSharedRuns, cancellationToken))
                    : remote.Runs;
                var document = remote with {
                    Executor = executor,
                    Plan = new Plan(
                        version,
                        [.. merged.Select(task => task.DeepClone())]),
                    Runs = runs
                };
                var accepted = snapshot;
                // Both sides are compared as serialized JSON, because record equality would
                // compare the lists by reference; an unchanged document is not written.
                if (!JsonNode.DeepEquals(
                    JsonSerializer.SerializeToNode(document, Json),
                    JsonSerializer.SerializeToNode(remote, Json))) {
                    try {
                        accepted = await client.PutAsync(
                            JsonSerializer.SerializeToElement(document, Json),
                            snapshot.ETag,
                            cancellationToken);
                    } catch (CloudSettingsConflictException) {
                        // Another computer wrote after the fetch, so the loop starts over with its
                        // document.
                        continue;
                    }
                }
                // The local store is written only when the merge changed the local tasks.
                if (!JsonNode.DeepEquals(merged, localTasks)) {
                    var tasks = merged
                        .Select(task => JsonSerializer.Deserialize<SessionTaskDefinition>(task, TaskJson)!)
                        .ToList();
                    await store.SavePlanAsync(plan with {
                        Version = version,
                        Tasks = tasks
                    }, cancellationToken);
                    saved = true;
                }
                _designate = false;
                // The merged tasks become the baseline, so the next merge treats them as the
                // common ancestor.
                _journal = new Journal(
                    Read(accepted.Document),
                    accepted.ETag,
                    merged);
                // Runs only after the put and the local save succeed, so if either throws, the old
                // journal stays on disk.
                await PersistAsync(cancellationToken);
                if (saved
                    || wasExecutor != IsExecutor
                    || executorName != ExecutorName
                    || !SameRuns(previousRuns, _journal.Remote?.Runs))
                    Changed?.Invoke();
                return;
            }
            throw new IOException("The session plan kept changing during synchronization.");
        } finally {
            _sync.Release();
        }
    }

    /// <summary>
    /// Orders newest first by UpdatedUtc and clears the backup and window-position fields. Messages
    /// over 500 characters are cut, so a 700-character message keeps its first 500.
    /// </summary>
    public static List<SessionOccurrence> SharedRuns(IEnumerable<SessionOccurrence> runs) =>
        runs.OrderByDescending(run => run.UpdatedUtc)
            .Take(MaximumSharedRuns)
            .Select(run => run with {
                Message = run.Message.Length <= MaximumSharedMessage
                    ? run.Message
                    : run.Message[..MaximumSharedMessage],
                BackupTask = null,
                BackupResult = null,
                WindowPositionsTask = null
            })
            .ToList();

    /// <summary>
    /// Compares through serialized JSON; two null lists count as equal.
    /// </summary>
    private static bool SameRuns(
        List<SessionOccurrence>? left,
        List<SessionOccurrence>? right) =>
        JsonNode.DeepEquals(
            JsonSerializer.SerializeToNode(left, Json),
            JsonSerializer.SerializeToNode(right, Json));

    /// <summary>
    /// The merger works on settings objects, so each array is wrapped as a "tasks" property and
    /// read back out. The wrapper gets deep clones because a JsonNode can have only one parent.
    /// </summary>
    internal static JsonArray Merge(
        JsonArray baseline,
        JsonArray local,
        JsonArray remote) {
        JsonObject Wrap(JsonArray tasks) {
            JsonObject value = new();
            value["tasks"] = tasks.DeepClone();
            return value;
        }
        var merged = PortableSettingsThreeWayMerger.Merge(
            JsonSerializer.SerializeToElement(Wrap(baseline)),
            JsonSerializer.SerializeToElement(Wrap(local)),
            JsonSerializer.SerializeToElement(Wrap(remote)));
        return JsonNode.Parse(merged.Document.GetProperty("tasks").GetRawText())!.AsArray();
    }

    private static JsonArray Tasks(IEnumerable<SessionTaskDefinition> tasks) =>
        new(tasks.Select(task =>
            JsonSerializer.SerializeToNode(task, TaskJson)).ToArray());

    /// <summary>
    /// Rejects a null document and any schema version other than 1.
    /// </summary>
    internal static Document Read(JsonElement element) {
        var remote = JsonSerializer.Deserialize<Document>(element, Json)
            ?? throw new JsonException("The session desk document is empty.");
        if (remote.SchemaVersion != 1) throw new JsonException(
            "Unsupported session desk schema.");
        return remote;
    }

    /// <summary>
    /// Rejects journals over 2 MiB; a missing file or null content gives an empty journal with a
    /// fixed initial ETag.
    /// </summary>
    private async Task<Journal> LoadJournalAsync(CancellationToken token) =>
        File.Exists(journalPath)
            ? new FileInfo(journalPath).Length > 2 * 1024 * 1024
                ? throw new IOException("Session desk journal is too large.")
                : JsonSerializer.Deserialize<Journal>(
                    await File.ReadAllBytesAsync(journalPath, token), Json) ?? new Journal(null, "\"0\"", null)
            : new Journal(null, "\"0\"", null);

    /// <summary>
    /// Writes a uniquely named temporary file and then moves it over the journal, so the journal
    /// file is either the old one or the new one in full. The finally block removes the temporary
    /// file if the move did not happen.
    /// </summary>
    private async Task PersistAsync(CancellationToken token) {
        Directory.CreateDirectory(Path.GetDirectoryName(journalPath)!);
        var temporary = journalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await File.WriteAllBytesAsync(
                temporary,
                JsonSerializer.SerializeToUtf8Bytes(_journal, Json),
                token);
            File.Move(temporary, journalPath, overwrite: true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Remote is the last accepted document, ETag is its tag, and Baseline is the merged tasks from
    /// that synchronization.
    /// </summary>
    internal sealed record Journal(
        Document? Remote,
        string? ETag,
        JsonArray? Baseline);
    internal sealed record Document(
        int SchemaVersion,
        string AccountId,
        Executor? Executor,
        Plan? Plan) {
        /// <summary>
        /// Omitted from the JSON when null, so a document without runs has no runs property.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<SessionOccurrence>? Runs { get; init; }
    }
    internal sealed record Executor(
        Guid InstallationId,
        string MachineName,
        DateTimeOffset DesignatedAt);
    /// <summary>
    /// Tasks stay JSON nodes so they can be merged and compared without converting them to
    /// SessionTaskDefinition.
    /// </summary>
    internal sealed record Plan(int Version, List<JsonNode> Tasks);
}
