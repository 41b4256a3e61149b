using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Host;

/// <summary>
/// The session plan: its tasks in session-desk.sqlite, run now or by the scheduler that the
/// background watch ticks, and the jobs each task action is joined to.
/// </summary>
public sealed partial class Workstation
{
    private static readonly JsonSerializerOptions SnapshotJson = new() { WriteIndented = true };

    private void RegisterPlanCommands(CommandShell shell)
    {
        shell.Add("plan", "plan list | runs [N] | add ID ACTION HH:mm|open[+-MIN]|close[+-MIN] [key=KEY] [preset=ID] [tz=ZONE] [days=MASK] [late=MIN] [target=DIR] [intent=ID account=ACCOUNT ack] [message=TEXT...] | remove ID | run ID | presets | save-preset NAME: the session plan", async args =>
        {
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "list":
                    var plan = await SessionDesk.LoadPlanAsync();
                    if (plan.Tasks.Count == 0) Output.WriteLine("The session plan is empty.");
                    foreach (var task in plan.Tasks)
                        Output.WriteLine($"{task.Id}: {task.Name}, {task.Action} at {(task.Trigger == SessionTaskTrigger.LocalTime ? task.LocalTime + " " + task.TimeZoneId : task.Trigger.ToString())}" +
                            $"{(task.OffsetMinutes != 0 ? $" {task.OffsetMinutes:+0;-0} min" : "")} days {task.Weekdays}{(task.InstrumentKey.Length > 0 ? " on " + task.InstrumentKey : "")}{(task.Enabled ? "" : " (disabled)")}");
                    break;
                case "runs":
                    foreach (var run in await SessionDesk.ReadRunsAsync(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 10))
                        Output.WriteLine($"{run.UpdatedUtc:yyyy-MM-dd HH:mm:ss}Z {run.Name} ({run.Id}): {run.State}. {run.Message}");
                    break;
                case "add" when args.Length >= 4:
                    var added = await NewTaskAsync(args);
                    var current = await SessionDesk.LoadPlanAsync();
                    if (current.Tasks.Any(task => task.Id == added.Id)) throw new ArgumentException($"The plan already holds a task {added.Id}.");
                    await SavePlanAsync(current with { Tasks = [.. current.Tasks, added] });
                    Output.WriteLine($"Added {added.Id}: {added.Action}, next at {NextRun(added)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "—"}Z.");
                    break;
                case "remove" when args.Length >= 2:
                    var before = await SessionDesk.LoadPlanAsync();
                    var kept = before.Tasks.Where(task => task.Id != args[1]).ToArray();
                    if (kept.Length == before.Tasks.Count) throw new ArgumentException($"No task {args[1]} in the plan.");
                    await SavePlanAsync(before with { Tasks = kept });
                    Output.WriteLine($"Removed {args[1]}.");
                    break;
                case "run" when args.Length >= 2:
                    var rule = (await SessionDesk.LoadPlanAsync()).Tasks.FirstOrDefault(task => task.Id == args[1])
                        ?? throw new ArgumentException($"No task {args[1]} in the plan.");
                    await Scheduler.RunNowAsync(rule);
                    break;
                case "presets":
                    var presets = await SessionDesk.ReadPresetsAsync();
                    if (presets.Count == 0) Output.WriteLine("No workspace preset.");
                    foreach (var preset in presets) Output.WriteLine($"{preset.Id}: {preset.Name}, {preset.Instruments.Count} instrument(s), saved {preset.SavedAtUtc:yyyy-MM-dd HH:mm}Z");
                    break;
                case "save-preset" when args.Length >= 2:
                    var name = string.Join(' ', args[1..]);
                    var states = Runtime.Snapshot().Where(state => !state.IsSystemInstrument).ToArray();
                    var saved = new WorkspacePreset
                    {
                        Id = Guid.NewGuid().ToString("N"), Name = name, SavedAtUtc = Time.GetUtcNow(),
                        Layout = await WorkspaceCoordinator.LoadLayoutAsync(),
                        Instruments = [.. states.Select(state => state.Instrument)],
                        Preferences = states.ToDictionary(state => state.Instrument.StableKey, state => state.Preferences, StringComparer.OrdinalIgnoreCase)
                    };
                    await SessionDesk.SavePresetAsync(saved);
                    Output.WriteLine($"Saved preset {saved.Id}: {name}, {saved.Instruments.Count} instrument(s).");
                    break;
                default:
                    throw new ArgumentException("Use plan list, runs, add, remove, run, presets or save-preset.");
            }
        });
    }

    private async Task SavePlanAsync(SessionPlanDocument plan)
    {
        plan = SessionTaskScheduler.WithRequiredVersion(plan);
        SessionTaskScheduler.Validate(plan);
        await SessionDesk.SavePlanAsync(plan);
    }

    /// <summary>Parses `add ID ACTION WHEN [name=value ...] [message=rest of the line]`.</summary>
    private async Task<SessionTaskDefinition> NewTaskAsync(string[] args)
    {
        var messageAt = Array.FindIndex(args, arg => arg.StartsWith("message=", StringComparison.OrdinalIgnoreCase));
        var message = messageAt < 0 ? "" : string.Join(' ', args[messageAt..])["message=".Length..];
        var options = messageAt < 0 ? args : args[..messageAt];
        if (!Enum.TryParse<SessionTaskAction>(args[2], true, out var action) || !Enum.IsDefined(action))
            throw new ArgumentException($"Unknown action {args[2]}: use one of {string.Join(", ", Enum.GetNames<SessionTaskAction>())}.");
        var when = args[3].ToLowerInvariant();
        var trigger = when.StartsWith("open") ? SessionTaskTrigger.MarketOpen : when.StartsWith("close") ? SessionTaskTrigger.MarketClose : SessionTaskTrigger.LocalTime;
        var offset = trigger == SessionTaskTrigger.LocalTime || when.Length == (trigger == SessionTaskTrigger.MarketOpen ? 4 : 5) ? 0
            : int.Parse(when[(trigger == SessionTaskTrigger.MarketOpen ? 4 : 5)..], CultureInfo.InvariantCulture);
        var key = Option(options, "key") is { } named ? RequireState([named]).Instrument.StableKey : "";
        var task = new SessionTaskDefinition
        {
            Id = args[1], Name = Option(options, "name") ?? args[1], Action = action, Trigger = trigger,
            LocalTime = trigger == SessionTaskTrigger.LocalTime ? args[3] : "09:00", OffsetMinutes = offset,
            TimeZoneId = Option(options, "tz") ?? "Europe/Paris", InstrumentKey = key, Message = message,
            Weekdays = Option(options, "days") is { } days ? int.Parse(days, CultureInfo.InvariantCulture) : 127,
            MaximumLatenessMinutes = Option(options, "late") is { } late ? int.Parse(late, CultureInfo.InvariantCulture) : 15,
            CreatedAtUtc = Time.GetUtcNow(), PresetId = Option(options, "preset"),
            BackupTarget = Option(options, "target") is { } target ? new WorkstationBackupTarget(Path.GetFullPath(target)) : null,
            CloseTarget = action == SessionTaskAction.CloseBracket
                ? new ScheduledCloseTarget(Option(options, "intent") ?? "", Option(options, "account") ?? "",
                    Option(options, "connection") ?? $"{Settings.TwsHost}:{Settings.TwsPort}/client:{Settings.ClientId}", key,
                    options.Contains("ack", StringComparer.OrdinalIgnoreCase))
                : null
        };
        // A window-position task carries the fingerprint of the positions reviewed when it is added.
        if (action == SessionTaskAction.ApplyWindowPositions && task.PresetId is { } presetId)
            task = task with { WindowPositionsFingerprint = WindowPositionsFingerprint(await FindPresetAsync(presetId)) };
        return task;
    }

    private DateTimeOffset? NextRun(SessionTaskDefinition task)
    {
        var instrument = StateOf(task.InstrumentKey)?.Instrument;
        var today = DateOnly.FromDateTime(Time.GetUtcNow().UtcDateTime);
        for (var date = today.AddDays(-1); date <= today.AddDays(8); date = date.AddDays(1))
            if ((task.Weekdays & (1 << (int)date.DayOfWeek)) != 0 && SessionTaskScheduler.PlannedTime(task, date, instrument) is { } at && at >= task.CreatedAtUtc)
                return at;
        return null;
    }

    private Task PrintOccurrenceAsync(SessionTaskDefinition rule, SessionOccurrence occurrence, CancellationToken token)
    {
        if (occurrence.State != SessionRunState.Running || occurrence.Message.StartsWith("Catch-up"))
            Output.WriteLine($"Session task {rule.Name} ({occurrence.Id}): {occurrence.State}. {occurrence.Message}");
        return Task.CompletedTask;
    }

    /// <summary>Each task action joined to the job it names.</summary>
    private async Task<SessionActionResult> RunSessionTaskAsync(SessionTaskDefinition rule, SessionOccurrence occurrence, CancellationToken token)
    {
        switch (rule.Action)
        {
            case SessionTaskAction.Notification:
                Output.WriteLine($"Reminder {rule.Name}: {rule.Message}");
                return new("Reminder shown.");
            case SessionTaskAction.ApplyPreset:
                var preset = await FindPresetAsync(rule.PresetId);
                await Workspace.ApplyPresetAsync(preset, token);
                return new($"Preset {preset.Name} applied: {preset.Instruments.Count} instrument(s).");
            case SessionTaskAction.LayoutRestore:
                // The card's saved preferences are applied again to its runtime state and feeds.
                await Workspace.SavePreferencesAsync(await Workspace.LoadPreferencesAsync(rule.InstrumentKey, token), token);
                return new($"Saved layout of {rule.InstrumentKey} restored.");
            case SessionTaskAction.WorkspaceSnapshot:
                return new("Snapshot written to " + await WriteJsonAsync("snapshots", rule.InstrumentKey, new
                {
                    TakenAtUtc = Time.GetUtcNow(), Layout = await WorkspaceCoordinator.LoadLayoutAsync(token), Session = Workspace.Session,
                    Instrument = StateOf(rule.InstrumentKey)
                }, token));
            case SessionTaskAction.DiagnosticBundle:
                return new("Diagnostic bundle written to " + await WriteJsonAsync("diagnostics", rule.InstrumentKey, new
                {
                    TakenAtUtc = Time.GetUtcNow(), Session = Workspace.Session, Operations = Workspace.GetOperationsSnapshot(),
                    CaptureHealth = Workspace.GetCaptureHealth(), Instrument = StateOf(rule.InstrumentKey),
                    Diagnostics = Diagnostics.Snapshot().Where(entry => string.IsNullOrEmpty(entry.InstrumentKey)
                        || entry.InstrumentKey.Equals(rule.InstrumentKey, StringComparison.OrdinalIgnoreCase)).ToArray()
                }, token));
            case SessionTaskAction.CloseBracket:
                return await Hooked(ScheduledCloseAction, "scheduled close");
            case SessionTaskAction.BackupWorkstation:
                return await Hooked(WorkstationBackupAction, "workstation backup");
            case SessionTaskAction.ApplyWindowPositions:
                var source = await FindPresetAsync(rule.PresetId);
                if (WindowPositionsFingerprint(source) != rule.WindowPositionsFingerprint)
                    throw new InvalidOperationException($"The window positions of preset {source.Name} changed since the task was reviewed.");
                var positions = FloatingWindowPositions.Read(source.Layout.Window);
                var layout = await WorkspaceCoordinator.LoadLayoutAsync(token);
                await WorkspaceCoordinator.SaveLayoutAsync(layout with { Window = positions.Aggregate(layout.Window, FloatingWindowPositions.Set) }, token);
                return new($"{positions.Count} window position(s) of preset {source.Name} applied.");
            case SessionTaskAction.Subscribe:
                var state = StateOf(rule.InstrumentKey) ?? throw new InvalidOperationException($"{rule.InstrumentKey} is not in the workspace.");
                await Workspace.SubscribeAsync(state.Instrument, token);
                return new($"{state.Instrument.DisplaySymbol} subscribed.");
            case SessionTaskAction.Unsubscribe:
                await Workspace.UnsubscribeAsync(rule.InstrumentKey, token);
                return new($"{rule.InstrumentKey} unsubscribed.");
            case SessionTaskAction.RefreshDaily:
                // The daily history reload of a rollover: the instrument's and its daily benchmark's daily bars.
                var daily = StateOf(rule.InstrumentKey) ?? throw new InvalidOperationException($"{rule.InstrumentKey} is not in the workspace.");
                await Broker.RecordRuntimeContextAsync(daily.Instrument, cancellationToken: token, forceDailyBenchmarkReload: true);
                return new($"Daily history of {daily.Instrument.DisplaySymbol} queued for reload.");
            default:
                throw new InvalidOperationException($"The action {rule.Action} has no job in this start.");
        }

        async Task<SessionActionResult> Hooked(Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task<SessionActionResult>>? action, string name)
        {
            if (action is not null) return await action(rule, occurrence, token);
            Output.WriteLine($"Session task {rule.Name}: the {name} is unavailable in this start.");
            throw new InvalidOperationException($"The {name} is unavailable.");
        }
    }

    private async Task<WorkspacePreset> FindPresetAsync(string? id) =>
        (await SessionDesk.ReadPresetsAsync()).FirstOrDefault(preset => preset.Id == id)
        ?? throw new InvalidOperationException($"No workspace preset {id}.");

    private static string WindowPositionsFingerprint(WorkspacePreset preset) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(FloatingWindowPositions.Read(preset.Layout.Window))));

    private async Task<string> WriteJsonAsync(string folder, string key, object content, CancellationToken token)
    {
        var path = Path.Combine(DataRoot, folder, $"{key.Replace(':', '-')}-{Time.GetUtcNow():yyyyMMddTHHmmssfff}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(content, SnapshotJson), token);
        return path;
    }
}
