/*
 * Runs the tasks of a stored session plan at their planned times, running each scheduled
 * occurrence at most once per process and relying on the store's claim across runners. TickAsync
 * loads and validates the plan and works out planned instants over several local dates. It then
 * claims due occurrences in planned order, re-reading the plan before each claim, and either
 * records a skip or hands the occurrence to ExecuteClaimedAsync, which runs the supplied callback
 * and records the outcome. A one-permit semaphore keeps ticks, manual runs, idle waits and
 * shutdown from overlapping, and a shutdown token cancels everything admitted later.
 */
using System.Globalization;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Evaluates a saved setup plan without creating hidden automation rules.
/// Runtime readiness is persisted before side effects; only terminal results persist outcomes.
/// </summary>
public sealed class SessionTaskScheduler
{
    private readonly ISessionPlanStore _store;
    /// <summary>
    /// Fallback action; it is used only when neither occurrence-aware callback below was supplied.
    /// </summary>
    private readonly Func<SessionTaskDefinition, CancellationToken, Task> _execute;
    private readonly Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task>? _executeOccurrence;
    private readonly Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task>? _observeOccurrence;
    /// <summary>
    /// When set, this callback wins over the other two and supplies the outcome message and any
    /// backup receipt.
    /// </summary>
    private readonly Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task<DorneRa.Domain.SessionActionResult>>? _executeDetailedOccurrence;
    /// <summary>
    /// Single permit shared by ticks, manual runs, WaitForIdleAsync and ShutdownAsync, so at most
    /// one of them touches the store or runs an action at a time.
    /// </summary>
    private readonly SemaphoreSlim _tickGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Source for the action now executing, kept so CancelCurrent can reach it; null between
    /// actions.
    /// </summary>
    private CancellationTokenSource? _currentAction;
    /// <summary>
    /// Occurrence id mapped to the time this process tried to claim it, blocking a second
    /// in-process run even when the store write failed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _claimed = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    public SessionTaskScheduler(
        ISessionPlanStore store,
        Func<SessionTaskDefinition, CancellationToken, Task> execute,
        TimeProvider? clock = null,
        Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task>? executeOccurrence = null,
        Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task>? observeOccurrence = null,
        Func<SessionTaskDefinition, SessionOccurrence, CancellationToken, Task<DorneRa.Domain.SessionActionResult>>? executeDetailedOccurrence = null)
    {
        _store = store; _execute = execute; _executeOccurrence = executeOccurrence; _observeOccurrence = observeOccurrence; _executeDetailedOccurrence = executeDetailedOccurrence; _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Returns a persistable reason before a scheduled occurrence can be rolled away.</summary>
    public Func<SessionTaskDefinition, bool, string?>? ExecutionBlock { get; set; }

    /// <summary>
    /// Returns at once without queueing when another tick or manual run holds the gate; a tick
    /// skipped this way picks up due work on the next call.
    /// </summary>
    public async Task TickAsync(IReadOnlyList<InstrumentRuntimeState> instruments, CancellationToken cancellationToken = default)
    {
        // Linking to the shutdown token makes ticks started after ShutdownAsync throw, and cancels
        // actions already running through the tokens derived from it.
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        cancellationToken = admission.Token; cancellationToken.ThrowIfCancellationRequested();
        if (!await _tickGate.WaitAsync(0, cancellationToken)) return;
        List<(SessionTaskDefinition Rule, SessionOccurrence Occurrence)> due;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A mixed-version snapshot must be replaced wholesale. Never evaluate an
            // accepted prefix of unknown-version fields.
            var plan = await _store.LoadPlanAsync(cancellationToken);
            // An invalid plan throws here and nothing in it runs, so one bad task blocks the whole
            // plan.
            Validate(plan);
            var now = _clock.GetUtcNow();
            // Drops claims made over a week ago, long after their dates have left the look-back
            // range, so the map stays bounded.
            foreach (var key in _claimed.Where(entry => entry.Value < now.AddDays(-7)).Select(entry => entry.Key).ToArray()) _claimed.Remove(key);
            due = new();
            foreach (var rule in plan.Tasks.Where(rule => rule.Enabled))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Instrument keys match without regard to case; a market-triggered rule whose
                // instrument is absent from the runtime list yields no zone and is skipped.
                var instrument = instruments.FirstOrDefault(state => state.Instrument.StableKey.Equals(rule.InstrumentKey, StringComparison.OrdinalIgnoreCase))?.Instrument;
                var zone = rule.Trigger == SessionTaskTrigger.LocalTime
                    ? MarketSessionResolver.ResolveTimeZone(rule.TimeZoneId)
                    : instrument is null ? null : MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId);
                if (zone is null) continue;
                var localNow = TimeZoneInfo.ConvertTime(now, zone); var localToday = DateOnly.FromDateTime(localNow.Date);
                // A scan of several local days covers a 24-hour catch-up window, even when a
                // session closes after midnight UTC. The claim remains the exactly-once guard.
                for (var date = localToday.AddDays(-3); date <= localToday.AddDays(2); date = date.AddDays(1))
                {
                    // Weekdays is a bitmask indexed by DayOfWeek with Sunday as bit 0, so 62
                    // (binary 0111110) selects Monday to Friday.
                    if ((rule.Weekdays & (1 << (int)date.DayOfWeek)) is 0)
                        continue;
                    var planned = PlannedTime(rule, date, instrument);
                    // Future occurrences wait for a later tick, and occurrences planned before the
                    // rule was created are never run retroactively.
                    if (planned is null || planned > now || planned < rule.CreatedAtUtc) continue;
                    var lateness = now - planned.Value;
                    // Example: planned 09:30, now 10:05 and a limit of 30 minutes gives 35 minutes
                    // of lateness, so the occurrence is skipped.
                    var expired = lateness > TimeSpan.FromMinutes(rule.MaximumLatenessMinutes);
                    // The id comes only from the rule id and the local date, so every tick
                    // produces the same id for the same occurrence, which the claim checks rely
                    // on.
                    var occurrence = new SessionOccurrence($"{rule.Id}:{date:yyyy-MM-dd}", rule.Id, rule.Name, date, planned.Value,
                        expired ? SessionRunState.Skipped : SessionRunState.Running, expired ? "Catch-up window expired." : "Execution started; outcome pending.", now)
                    {
                        BackupTask = rule.Action == SessionTaskAction.BackupWorkstation ? rule : null,
                        WindowPositionsTask = rule.Action == SessionTaskAction.ApplyWindowPositions ? rule : null
                    };
                    due.Add((rule, occurrence));
                }
            }

            // Oldest first, ties broken by ordinal rule id, so the claim order is deterministic.
            foreach (var candidate in due.OrderBy(item => item.Occurrence.PlannedUtc).ThenBy(item => item.Rule.Id, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_claimed.ContainsKey(candidate.Occurrence.Id)) continue;
                // Never claim a rule removed or replaced after the snapshot above. This also
                // retires a removed task's outstanding catch-up occurrences immediately.
                var latestPlan = await _store.LoadPlanAsync(cancellationToken);
                var latest = latestPlan.Tasks.FirstOrDefault(rule => rule.Id == candidate.Rule.Id);
                // A rule that is absent from the reloaded plan or unequal to the snapshot copy is
                // left unclaimed.
                if (latest != candidate.Rule)
                    continue;
                var executionTime = _clock.GetUtcNow();
                if (executionTime < candidate.Occurrence.PlannedUtc)
                    continue;
                // Expiry is worked out again from a fresh clock reading, because earlier
                // candidates in this tick may have run long enough to push this one past its
                // limit.
                var expired = executionTime - candidate.Occurrence.PlannedUtc > TimeSpan.FromMinutes(candidate.Rule.MaximumLatenessMinutes);
                var occurrence = candidate.Occurrence with
                {
                    State = expired ? SessionRunState.Skipped : SessionRunState.Running,
                    Message = expired ? "Catch-up window expired." : "Execution started; outcome pending.",
                    UpdatedUtc = executionTime
                };
                // A block reason skips the occurrence without claiming it, so it is tried again on
                // later ticks while still within its lateness window; the false argument marks a
                // scheduled run.
                if (ExecutionBlock?.Invoke(candidate.Rule, false) is not null)
                    continue;
                var claimed = await _store.TryClaimAsync(occurrence, cancellationToken);
                // A failed shared-state write can be retried on the next poll. The in-memory
                // guard prevents that retry from running the same action twice in-process.
                _claimed[occurrence.Id] = executionTime;
                if (!claimed) continue; // Another runner already claimed it.
                if (expired)
                {
                    // Persist and publish skipped occurrences for diagnostics, but never
                    // execute side-effecting actions after their bounded recovery window.
                    if (_observeOccurrence is not null) await _observeOccurrence(candidate.Rule, occurrence, cancellationToken);
                }
                else await ExecuteClaimedAsync(candidate.Rule, occurrence, cancellationToken);
            }
        }
        finally { _tickGate.Release(); }
    }

    /// <summary>
    /// Cancels the shutdown source first, so later ticks and manual runs throw and a running action
    /// sees cancellation. It then waits up to ten seconds for the gate and releases it at once; a
    /// timeout means an outcome is still being written.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken token = default)
    {
        await _shutdown.CancelAsync(); if (!await _tickGate.WaitAsync(TimeSpan.FromSeconds(10), token)) throw new TimeoutException("A session task is still recording its outcome. Its capture must remain open."); _tickGate.Release();
    }

    /// <summary>Waits for any non-cancelled execution, including a manual action, to persist its outcome.</summary>
    public async Task WaitForIdleAsync()
    {
        // Acquiring and releasing the gate returns only after any tick or manual run in progress
        // has written its outcome.
        await _tickGate.WaitAsync();
        _tickGate.Release();
    }

    public void CancelCurrent()
    {
        // The action's source is disposed by ExecuteClaimedAsync's using block, so a call racing
        // that disposal is ignored.
        try { _currentAction?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs a rule immediately, without regard to Enabled, weekdays or schedule. Unlike TickAsync
    /// it waits for the gate rather than giving up.
    /// </summary>
    public async Task RunNowAsync(SessionTaskDefinition rule, CancellationToken cancellationToken = default)
    {
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        cancellationToken = admission.Token; cancellationToken.ThrowIfCancellationRequested();
        if (rule.RequiresReview) throw new InvalidOperationException("Review and save the recovered task before running it.");
        // The true argument tells the block callback this is a manual run; any reason is raised to
        // the caller instead of being skipped silently.
        if (ExecutionBlock?.Invoke(rule, true) is { } reason) throw new InvalidOperationException(reason);
        // A manual execution also shares the tick gate; the store claim then remains the source
        // of truth if another component has already produced this deterministic occurrence.
        Validate(WithRequiredVersion(new SessionPlanDocument { Tasks = [rule] }));
        await _tickGate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = _clock.GetUtcNow();
            // A fresh GUID id keeps manual runs apart from scheduled date-based ids and means
            // manual runs never enter the in-memory claim map.
            var occurrence = new SessionOccurrence(
                "manual:" + Guid.NewGuid().ToString("N"), rule.Id, rule.Name,
                DateOnly.FromDateTime(now.UtcDateTime), now, SessionRunState.Running, "Manual execution started.", now)
            {
                BackupTask = rule.Action == SessionTaskAction.BackupWorkstation ? rule : null,
                WindowPositionsTask = rule.Action == SessionTaskAction.ApplyWindowPositions ? rule : null
            };
            // When the store refuses the claim the call returns without error and nothing runs.
            if (await _store.TryClaimAsync(occurrence, cancellationToken)) await ExecuteClaimedAsync(rule, occurrence, cancellationToken);
        }
        finally { _tickGate.Release(); }
    }

    private async Task ExecuteClaimedAsync(SessionTaskDefinition rule, SessionOccurrence occurrence, CancellationToken cancellationToken)
    {
        using var actionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Published before the awaits so CancelCurrent can cancel this action while it runs.
        _currentAction = actionCancellation;
        Domain.WorkstationBackupReceipt? backup = null;
        SessionRunState state; string message;
        try
        {
            // Make the claim/readiness visible while any side-effect action is still in
            // progress, so the app can never leave a visible occurrence permanently in
            // "Queued" after claiming it.
            if (_observeOccurrence is not null) await _observeOccurrence(rule, occurrence, actionCancellation.Token);
            if (_executeDetailedOccurrence is not null)
            {
                var result = await _executeDetailedOccurrence(rule, occurrence, actionCancellation.Token);
                message = result.Message; backup = result.Backup;
            }
            else if (_executeOccurrence is not null) { await _executeOccurrence(rule, occurrence, actionCancellation.Token); message = "Completed."; }
            else { await _execute(rule, actionCancellation.Token); message = "Completed."; }
            // Checks the completed form with its backup receipt before reporting Completed; a
            // throw here makes the outcome Failed.
            Domain.ScheduledWorkstationBackup.ValidateOccurrence(occurrence with { State = SessionRunState.Completed, UpdatedUtc = _clock.GetUtcNow(), BackupResult = backup });
            state = SessionRunState.Completed;
        }
        catch (OperationCanceledException) when (actionCancellation.IsCancellationRequested)
        {
            backup = null;
            state = SessionRunState.Interrupted;
            message = "Interrupted. Review the resulting state before retrying.";
        }
        catch (Exception exception)
        {
            // Any receipt gathered before the failure is dropped, so a failed outcome never
            // carries backup evidence.
            backup = null;
            state = SessionRunState.Failed;
            message = exception.Message;
        }
        finally { _currentAction = null; }
        var completed = occurrence with { State = state, Message = message, UpdatedUtc = _clock.GetUtcNow(), BackupResult = backup };
        // CancellationToken.None ensures the final state is still published and stored after the
        // action's token was cancelled.
        if (_observeOccurrence is not null) await _observeOccurrence(rule, completed, CancellationToken.None);
        // A workspace snapshot/order action may turn a graceful shutdown request into user
        // cancellation after its owner has made the state durable. Preserve and record that
        // outcome rather than leaving a permanently queued occurrence.
        await _store.CompleteAsync(completed);
    }

    /// <summary>
    /// 24-hour local times with or without seconds, parsed with the invariant culture, such as
    /// 09:30 or 16:15:00.
    /// </summary>
    private static readonly string[] LocalTimeFormats = ["HH:mm", "HH:mm:ss"];

    /// <summary>Synchronously validates the fields consumed by its scheduling algorithm.</summary>
    public static void Validate(SessionPlanDocument plan)
    {
        // Plan-level limits: version 1 to 3, at most 100 tasks, and no two tasks sharing an id.
        if (plan.Version is not (1 or 2 or 3) ||
            plan.Tasks.Count > 100 ||
            plan.Tasks.Select(rule => rule.Id).Distinct().Count() != plan.Tasks.Count)
            throw new ArgumentException("The plan must use version 1, 2 or 3 and contain at most 100 uniquely identified tasks.");
        foreach (var rule in plan.Tasks)
        {
            // A workstation backup changes the accepted action contract. A plan that
            // silently accepts that action under version 1 is too old to understand it.
            if (rule.Action == SessionTaskAction.BackupWorkstation && plan.Version < 2)
                throw new ArgumentException("Workstation backup tasks require session plan version 2.");
            if (rule.Action == SessionTaskAction.ApplyWindowPositions)
            {
                if (plan.Version < 3)
                    throw new ArgumentException("Window-position tasks require session plan version 3.");
                // The fingerprint must be 64 hex characters; both it and a preset id are needed
                // before a window-position action passes.
                if (string.IsNullOrWhiteSpace(rule.PresetId) || !IsHash(rule.WindowPositionsFingerprint))
                    throw new ArgumentException("Review and confirm the selected preset's window positions before saving this action.");
            }
            else if (rule.WindowPositionsFingerprint is not null)
                throw new ArgumentException("Window-position evidence belongs only to a window-position action.");
            ScheduledWorkstationBackup.ValidateTask(rule);
            if (rule.RequiresReview && rule.Enabled) throw new ArgumentException("Review and save a recovered task before enabling it.");
            // Per-task bounds: lateness from 1 to 1440 minutes, offset within one day either way,
            // and at least one weekday bit set. Local-time rules also need a resolvable zone and a
            // parsable time.
            if (string.IsNullOrWhiteSpace(rule.Id) || rule.Id.Length > 100 || string.IsNullOrWhiteSpace(rule.Name) || rule.Name.Length > 120 || rule.Message.Length > 2000 ||
                !Enum.IsDefined(rule.Action) || !Enum.IsDefined(rule.Trigger) || rule.MaximumLatenessMinutes is < 1 or > 1440 || rule.OffsetMinutes is < -1440 or > 1440 || rule.Weekdays is < 1 or > 127 ||
                (rule.Trigger == SessionTaskTrigger.LocalTime && (MarketSessionResolver.ResolveTimeZone(rule.TimeZoneId) is null || !TryParseLocalTime(rule.LocalTime, out _))))
                throw new ArgumentException($"Invalid schedule settings for {rule.Name}.");
            // Market-triggered rules need an instrument for their session windows, and snapshot,
            // diagnostic and layout actions need one even on a local-time trigger.
            if ((rule.Trigger != SessionTaskTrigger.LocalTime || rule.Action is SessionTaskAction.WorkspaceSnapshot or SessionTaskAction.DiagnosticBundle or SessionTaskAction.LayoutRestore) && string.IsNullOrWhiteSpace(rule.InstrumentKey)) throw new ArgumentException($"Select an instrument for {rule.Name}.");
            if (rule.Action == SessionTaskAction.ApplyPreset && string.IsNullOrWhiteSpace(rule.PresetId)) throw new ArgumentException("Select a preset.");
            if (rule.Action == SessionTaskAction.CloseBracket && !rule.RequiresReview)
                DorneRa.Domain.ScheduledCloseContract.ValidateTarget(rule);
        }
    }

    /// <summary>Uses the oldest public version that can represent the supplied response rules.</summary>
    public static SessionPlanDocument WithRequiredVersion(SessionPlanDocument plan) => plan.Version is not (1 or 2 or 3) ? plan : plan with
    {
        Version = Math.Max(plan.Version,
            plan.Tasks.Any(t => t.Action == SessionTaskAction.ApplyWindowPositions) ? 3 :
            plan.Tasks.Any(t => t.Action == SessionTaskAction.BackupWorkstation)
                ? 2 : 1)
    };

    /// <summary>Validates one task in a bounded one-rule plan.</summary>
    public static void ValidateTask(SessionTaskDefinition rule) => Validate(WithRequiredVersion(new SessionPlanDocument { Version = 1, Tasks = [rule] }));

    /// <summary>Validates the action's status-derived evidence without considering schedule eligibility.</summary>
    public static void ValidateWindowPositionOccurrence(SessionOccurrence occurrence)
    {
        // Occurrences of other action types carry no window-position task and pass without checks.
        var rule = occurrence.WindowPositionsTask;
        if (rule is null)
            return;
        ValidateTask(rule);
        // The embedded task must be a window-position action that matches the occurrence's task id
        // and name, and the occurrence must carry no backup task or result.
        if (rule.Action != SessionTaskAction.ApplyWindowPositions ||
            rule.Id != occurrence.TaskId || rule.Name != occurrence.Name ||
            occurrence.BackupTask is not null || occurrence.BackupResult is not null)
            throw new ArgumentException("The window-position occurrence does not match its reviewed action.");
    }

    /// <summary>Deterministic start/close planned time used by the scheduler and by diagnostics.</summary>
    public static DateTimeOffset? PlannedTime(SessionTaskDefinition rule, DateOnly date, ResolvedInstrument? instrument)
    {
        DateTimeOffset value;
        if (rule.Trigger != SessionTaskTrigger.LocalTime)
        {
            if (instrument is null)
                return null;
            var windows = MarketSessionResolver.GetRegularSessionWindows(instrument, date);
            if (windows.Count == 0)
                return null;
            // Open uses the start of the day's first regular window and close the end of its last,
            // so split sessions produce a single instant each.
            value = rule.Trigger == SessionTaskTrigger.MarketOpen ? windows[0].StartUtc : windows[^1].EndUtc;
        }
        else
        {
            var zone = MarketSessionResolver.ResolveTimeZone(rule.TimeZoneId);
            if (zone is null || !TryParseLocalTime(rule.LocalTime, out var time))
                return null;
            var localTime = date.ToDateTime(time, DateTimeKind.Unspecified);
            // A local time that falls in a daylight-saving gap does not exist, so that date yields
            // no occurrence.
            if (zone.IsInvalidTime(localTime)) return null;
            // In a repeated hour the largest offset gives the earlier UTC instant. With offsets of
            // -4h and -5h, 01:30 local becomes 05:30 UTC rather than 06:30.
            var offset = zone.IsAmbiguousTime(localTime)
                ? zone.GetAmbiguousTimeOffsets(localTime).Max()
                : zone.GetUtcOffset(localTime);
            value = new DateTimeOffset(localTime, offset).ToUniversalTime();
        }
        // The offset is applied after conversion: a close at 21:00 UTC with an offset of -15 plans
        // the task for 20:45 UTC.
        value = value.AddMinutes(rule.OffsetMinutes);
        // A local-time rule that requires a trading day and names an instrument runs only if the
        // market date of the shifted instant has a regular session; an unknown instrument also
        // yields null.
        if (rule.Trigger == SessionTaskTrigger.LocalTime && rule.RequireTradingDay && rule.InstrumentKey.Length > 0 &&
            (instrument is null || MarketSessionResolver.GetRegularSessionWindows(instrument, MarketAnalysisService.MarketDate(instrument, value)).Count == 0))
            return null;
        return value;
    }
    private static bool TryParseLocalTime(string value, out TimeOnly time) =>
        TimeOnly.TryParseExact(value, LocalTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either case; null fails the length check.
    /// </summary>
    private static bool IsHash(string? value) => value?.Length == 64 && !value.Any(character => !Uri.IsHexDigit(character));
}
