/*
 * Checks strategy paper journal events and the progress they carry before one progress record
 * replaces another. Validate checks one event's identity against its mandate's observation
 * configuration. ValidateProgress compares a stored record with its replacement, rejecting mandate
 * changes, regressions and out-of-order phases, and hands Combined strategies to
 * CombinedPaperContract. OwnedTransition holds the phase order for other mandates that have a
 * refresh mode, and every rejection throws InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// The four optional members below are left out of the JSON when null, so a null value adds nothing
/// to the serialized text that ValidateProgress compares.
/// </summary>
public sealed record StrategyPaperProgress(
    StrategyPaperMandate Mandate, StrategyPaperState State, StrategyPaperOutcome Outcome,
    int Attempts, long LastFrameIndex, string IntentId, DateTimeOffset UpdatedAtUtc,
    string Message)
    {
    /// <summary>Lasts only for the recording request it accompanies.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ResumeAfterUtc { get; init; }
    /// <summary>Populated only by an owned-snapshot refresh-recording request.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StrategyPaperRefreshEvidence? Refresh { get; init; }
    /// <summary>Populated only by an idle owned-snapshot refresh request.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StrategyPaperIdleRefreshEvidence? IdleRefresh { get; init; }
    /// <summary>Combined mandates carry non-empty member completions here.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CombinedPaperBatchEvidence? CombinedBatch { get; init; }
    }

/// <summary>Validates one journal replacement instead of trusting callers arithmetic.</summary>
public static class StrategyPaperContract
    {
    /// <summary>
    /// A strategy paper event carries its progress for the account and connection of the
    /// mandate's observation, with a named mandate, defined states and a known update time.
    /// </summary>
    public static void Validate(TradingEvent item)
        {
        var progress = item.StrategyPaper;
        // The null-conditional chain sends a missing mandate, observation or configuration to the
        // single throw below; a non-null configuration also guarantees Mandate is non-null for the
        // Id check.
        var configuration = progress?.Mandate?.Observation?.Configuration;
        // Any one failing condition rejects the whole event; the event's account and connection
        // must equal those of the mandate's own configuration.
        if (item.Kind != TradingEventKind.StrategyPaperChanged || progress is null || configuration is null
            || string.IsNullOrWhiteSpace(progress.Mandate.Id) || !Enum.IsDefined(progress.State) || !Enum.IsDefined(progress.Outcome)
            || progress.Attempts < 0 || progress.UpdatedAtUtc == default || progress.Message is null
            || item.Account != configuration.Account || item.Connection != configuration.Connection?.Key)
            throw new InvalidDataException("Invalid strategy paper event identity or progress.");
        }

    /// <summary>
    /// Rules run in order and the first failing one throws.
    /// </summary>
    public static void ValidateProgress(StrategyPaperProgress before, StrategyPaperProgress after)
        {
        string old = JsonSerializer.Serialize(before); string next = JsonSerializer.Serialize(after);
        // A byte-identical rewrite passes without any further rule.
        if (old == next) return;
        // Applies only to OwnedSnapshotsPeriodicV2 and to outcomes other than the two completions.
        // ResumeAfterUtc must stay unchanged. Unless the outcome is RefreshStarted or
        // IdleRefreshStarted, the Refresh and IdleRefresh evidence must also stay unchanged. So a
        // started phase may change evidence but not the resume boundary, and a completion may
        // change both.
        if (after.Mandate.RefreshMode == StrategyPaperRefreshMode.OwnedSnapshotsPeriodicV2
            && after.Outcome is not StrategyPaperOutcome.RefreshCompleted
                and not StrategyPaperOutcome.IdleRefreshCompleted
            && (after.ResumeAfterUtc != before.ResumeAfterUtc
            || after.Outcome is not StrategyPaperOutcome.RefreshStarted
                and not StrategyPaperOutcome.IdleRefreshStarted
            && (JsonSerializer.Serialize(after.Refresh) != JsonSerializer.Serialize(before.Refresh)
            || JsonSerializer.Serialize(after.IdleRefresh) != JsonSerializer.Serialize(before.IdleRefresh))))
            {
            throw new InvalidDataException("Snapshot evidence or its boundary changed outside a recorded capture phase.");
            }
        // Attempts example: from 2, an AttemptClaimed replacement must carry 3 and any other
        // outcome must keep 2. The before record must be Active, so nothing may change after it
        // leaves that state. A set ResumeAfterUtc may only stay or move later. RefreshStarted must
        // follow Submitted, and RefreshCompleted must follow RefreshStarted, both keeping the
        // IntentId.
        if (JsonSerializer.Serialize(before.Mandate) != JsonSerializer.Serialize(after.Mandate)
            || after.Attempts != before.Attempts + (after.Outcome == StrategyPaperOutcome.AttemptClaimed ? 1 : 0)
            || after.LastFrameIndex < before.LastFrameIndex || after.UpdatedAtUtc < before.UpdatedAtUtc
            || before.State != StrategyPaperState.Active
            || before.ResumeAfterUtc is not null && (after.ResumeAfterUtc is null
                || after.ResumeAfterUtc < before.ResumeAfterUtc)
            || after.Outcome == StrategyPaperOutcome.RefreshStarted
                && (before.Outcome != StrategyPaperOutcome.Submitted || after.IntentId != before.IntentId)
            || after.Outcome == StrategyPaperOutcome.RefreshCompleted
                && (before.Outcome != StrategyPaperOutcome.RefreshStarted || after.IntentId != before.IntentId))
            {
            throw new InvalidDataException("Strategy paper progress changed its mandate or regressed after termination.");
            }
        // Non-combined mandates without a refresh mode get no phase-order check here.
        if (after.Mandate.Observation.Configuration.Signals.Strategy == BacktestStrategy.Combined)
            CombinedPaperContract.ValidateProgress(before, after);
        else if (after.Mandate.RefreshMode is not null
            && !OwnedTransition(before.Outcome, after.Outcome))
            {
            throw new InvalidDataException("Owned paper progress skipped a required dispatch or snapshot phase.");
            }
        // The refresh evidence must be requested no earlier than the previous record's update
        // time.
        if (after.Outcome == StrategyPaperOutcome.RefreshCompleted
            && after.Refresh!.RequestedAtUtc < before.UpdatedAtUtc)
            {
            throw new InvalidDataException("Owned snapshot evidence predates its durable refresh request.");
            }
        // Idle refresh phases must keep LastFrameIndex, and idle completion evidence must be
        // requested no earlier than the previous record's update time.
        if ((after.Outcome is StrategyPaperOutcome.IdleRefreshStarted
                or StrategyPaperOutcome.IdleRefreshCompleted) && after.LastFrameIndex != before.LastFrameIndex
            || after.Outcome == StrategyPaperOutcome.IdleRefreshCompleted
            && after.IdleRefresh!.RequestedAtUtc < before.UpdatedAtUtc)
            {
            throw new InvalidDataException("Periodic snapshot progress changed the decision boundary or predates its request.");
            }
        }

    /// <summary>
    /// Stopped or Faulted is accepted after any outcome. Otherwise Activated, Skipped or
    /// IdleRefreshCompleted leads to AttemptClaimed, Skipped or IdleRefreshStarted. A claimed
    /// attempt then passes Prepared, Submitted, RefreshStarted and RefreshCompleted in order before
    /// a new cycle or Completed. An unlisted outcome such as Completed allows only Stopped or
    /// Faulted.
    /// </summary>
    static bool OwnedTransition(StrategyPaperOutcome before, StrategyPaperOutcome after) =>
        after is StrategyPaperOutcome.Stopped or StrategyPaperOutcome.Faulted || before switch
            {
            StrategyPaperOutcome.Activated or StrategyPaperOutcome.Skipped
                or StrategyPaperOutcome.IdleRefreshCompleted => after is StrategyPaperOutcome.AttemptClaimed
                or StrategyPaperOutcome.Skipped or StrategyPaperOutcome.IdleRefreshStarted,
            StrategyPaperOutcome.IdleRefreshStarted => after is StrategyPaperOutcome.IdleRefreshCompleted,
            StrategyPaperOutcome.AttemptClaimed => after is StrategyPaperOutcome.Prepared,
            StrategyPaperOutcome.Prepared => after is StrategyPaperOutcome.Submitted,
            StrategyPaperOutcome.Submitted => after is StrategyPaperOutcome.RefreshStarted,
            StrategyPaperOutcome.RefreshStarted => after is StrategyPaperOutcome.RefreshCompleted,
            StrategyPaperOutcome.RefreshCompleted => after is StrategyPaperOutcome.AttemptClaimed
                or StrategyPaperOutcome.Completed or
                StrategyPaperOutcome.Skipped or StrategyPaperOutcome.IdleRefreshStarted,
            _ => false
            };
    }
