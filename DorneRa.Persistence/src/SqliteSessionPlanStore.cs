using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// The session desk file (session-desk.sqlite under the data root): the session plan, the run
/// claims that make each occurrence execute once, the retained desk events and the workspace
/// presets.
/// </summary>
public sealed class SqliteSessionPlanStore(string path) : ISessionPlanStore
{
    // States and categories are stored by name; run times as UTC ticks so that they sort as
    // numbers.
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS session_plan(id INTEGER PRIMARY KEY CHECK(id = 1), payload TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS session_runs(
            id TEXT PRIMARY KEY,
            state TEXT NOT NULL,
            updated_ticks INTEGER NOT NULL,
            payload TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_session_runs_updated ON session_runs(updated_ticks);
        CREATE TABLE IF NOT EXISTS desk_events(
            sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            category TEXT NOT NULL,
            message TEXT NOT NULL,
            payload TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS workspace_presets(id TEXT PRIMARY KEY, payload TEXT NOT NULL);
        """;

    /// <summary>
    /// With no saved plan, an empty plan of version 1, the oldest version the scheduler accepts.
    /// </summary>
    public async Task<SessionPlanDocument> LoadPlanAsync(CancellationToken cancellationToken = default) =>
        (await SqliteStoreFile.QueryAsync<SessionPlanDocument>(path, Schema,
            "SELECT payload FROM session_plan", cancellationToken)).SingleOrDefault()
        ?? new SessionPlanDocument { Version = 1 };

    public Task SavePlanAsync(SessionPlanDocument plan, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO session_plan(id,payload) VALUES(1,$payload) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload",
            cancellationToken, ("$payload", SqliteStoreFile.Write(plan)));

    /// <summary>
    /// The occurrence id is the claim: the first claim stores the run, and any later claim of the
    /// same id, from this process or another, returns false.
    /// </summary>
    public async Task<bool> TryClaimAsync(SessionOccurrence occurrence, CancellationToken cancellationToken = default) =>
        await SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO session_runs(id,state,updated_ticks,payload) VALUES($id,$state,$updated,$payload) ON CONFLICT(id) DO NOTHING",
            cancellationToken, Run(occurrence)) == 1;

    /// <summary>
    /// Records the outcome of a claim that is still Running. A run that was never claimed, or
    /// whose claim already holds an outcome, is refused and left unchanged.
    /// </summary>
    public async Task CompleteAsync(SessionOccurrence occurrence, CancellationToken cancellationToken = default)
    {
        var changed = await SqliteStoreFile.ExecuteAsync(path, Schema,
            "UPDATE session_runs SET state=$state, updated_ticks=$updated, payload=$payload WHERE id=$id AND state=$running",
            cancellationToken, [.. Run(occurrence), ("$running", nameof(SessionRunState.Running))]);
        if (changed != 1)
            throw new InvalidOperationException($"The session occurrence {occurrence.Id} has no running claim to complete.");
    }

    /// <summary>The most recently updated runs first.</summary>
    public Task<IReadOnlyList<SessionOccurrence>> ReadRunsAsync(int limit = 200, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.QueryAsync<SessionOccurrence>(path, Schema,
            "SELECT payload FROM session_runs ORDER BY updated_ticks DESC, id LIMIT $limit", cancellationToken, ("$limit", limit));

    public Task AppendEventAsync(DeskEvent item, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO desk_events(category,message,payload) VALUES($category,$message,$payload)", cancellationToken,
            ("$category", item.Category.ToString()), ("$message", item.Message), ("$payload", SqliteStoreFile.Write(item)));

    /// <summary>Newest first. The search matches within the message, ignoring ASCII case.</summary>
    public Task<IReadOnlyList<DeskEvent>> ReadEventsAsync(
        string search = "",
        DeskEventCategory? category = null,
        int limit = 500,
        CancellationToken cancellationToken = default) =>
        SqliteStoreFile.QueryAsync<DeskEvent>(path, Schema,
            "SELECT payload FROM desk_events WHERE ($search = '' OR instr(lower(message), lower($search)) > 0) " +
            "AND ($category IS NULL OR category = $category) ORDER BY sequence DESC LIMIT $limit", cancellationToken,
            ("$search", search), ("$category", category?.ToString()), ("$limit", limit));

    /// <summary>
    /// Presets in the order they were first saved. Their preference maps get back the
    /// case-insensitive key comparison that WorkspacePreset declares.
    /// </summary>
    public async Task<IReadOnlyList<WorkspacePreset>> ReadPresetsAsync(CancellationToken cancellationToken = default) =>
        [.. (await SqliteStoreFile.QueryAsync<WorkspacePreset>(path, Schema,
                "SELECT payload FROM workspace_presets ORDER BY rowid", cancellationToken))
            .Select(preset => preset with { Preferences = new(preset.Preferences, StringComparer.OrdinalIgnoreCase) })];

    public Task SavePresetAsync(WorkspacePreset preset, CancellationToken cancellationToken = default) =>
        SqliteStoreFile.ExecuteAsync(path, Schema,
            "INSERT INTO workspace_presets(id,payload) VALUES($id,$payload) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload",
            cancellationToken, ("$id", preset.Id), ("$payload", SqliteStoreFile.Write(preset)));

    /// <summary>
    /// A preset that a task of the saved plan applies is refused with InvalidOperationException
    /// (the preset sync then keeps it as a local change); deleting an absent id does nothing.
    /// </summary>
    public async Task DeletePresetAsync(string id, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteStoreFile.OpenAsync(path, Schema, cancellationToken);
        // One transaction, so that a plan saved meanwhile cannot start using the preset between
        // the check and the delete.
        await using var transaction = connection.BeginTransaction();
        await using var command = SqliteStoreFile.Command(connection, "SELECT payload FROM session_plan");
        command.Transaction = transaction;
        if (await command.ExecuteScalarAsync(cancellationToken) is string payload
            && SqliteStoreFile.Read<SessionPlanDocument>(payload).Tasks.FirstOrDefault(task => task.PresetId == id) is { } user)
            throw new InvalidOperationException($"The session task {user.Name} applies this preset.");
        command.CommandText = "DELETE FROM workspace_presets WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Checks, before a scheduled backup writes anything, that the session desk file at path holds
    /// this occurrence's claim, still Running and for the same backup task.
    /// </summary>
    public static async Task VerifyBackupClaimAsync(string path, SessionOccurrence occurrence, CancellationToken token = default)
    {
        var claims = File.Exists(path)
            ? await SqliteStoreFile.QueryAsync<SessionOccurrence>(path, Schema,
                "SELECT payload FROM session_runs WHERE id=$id", token, ("$id", occurrence.Id))
            : [];
        if (claims is not [{ State: SessionRunState.Running } claim] || claim.BackupTask is null
            || claim.BackupTask != occurrence.BackupTask)
            throw new InvalidOperationException("The backup needs its matching, running session claim.");
    }

    private static (string Name, object? Value)[] Run(SessionOccurrence occurrence) =>
    [
        ("$id", occurrence.Id), ("$state", occurrence.State.ToString()),
        ("$updated", occurrence.UpdatedUtc.UtcTicks), ("$payload", SqliteStoreFile.Write(occurrence))
    ];
}
