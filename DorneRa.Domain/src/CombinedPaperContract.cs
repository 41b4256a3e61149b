/*
 * Checks the evidence that a combined-strategy paper run records, and throws InvalidDataException
 * when any rule fails. Validate checks one progress record on its own, and ValidateProgress checks
 * the step between two consecutive records. ValidateSource and ValidateIntent tie an order intent
 * to the batch member it claims. These methods share the batch's Member cursor, where 0 means no
 * member has been chosen yet and k selects Dispatches[k - 1]. They also share the SHA-256 keys
 * that Hash, BatchKey and MemberKey derive from JSON. ValidateIntent runs ValidateSource itself
 * before its own checks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// JsonRequired makes deserialization fail when any of the four properties is absent. Validate
/// keeps Member between 0 and the frame's dispatch count.
/// </summary>
public sealed record CombinedPaperBatchEvidence(
    [property: JsonRequired] string Id,
    [property: JsonRequired] string ObservationPath,
    [property: JsonRequired] StrategyObservationFrame Frame,
    [property: JsonRequired] int Member);

public static class CombinedPaperContract
{
    /// <summary>
    /// Hashes the default-option JSON of the value, so the key depends on property names, their
    /// order and their values, and is returned as 64 uppercase hex characters.
    /// </summary>
    public static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// The key is taken from the JSON of an object holding only session and index. MemberKey adds
    /// the member, so each member of one batch gets its own key.
    /// </summary>
    public static string BatchKey(string session, long index) =>
        Hash(new { session, index });
    public static string MemberKey(string session, long index, int member) =>
        Hash(new { session, index, member });

    /// <summary>
    /// Compares by default JSON text, so two values count as equal when every serialized property
    /// matches, whatever their references.
    /// </summary>
    private static bool Same<T>(T a, T b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    public static void Validate(StrategyPaperProgress p)
    {
        var header = p.Mandate.Observation;
        var combined = header.Configuration.Signals.Strategy == BacktestStrategy.Combined;
        var started = p.Outcome is StrategyPaperOutcome.CombinedBatchStarted or
            StrategyPaperOutcome.CombinedMemberSkipped or
            StrategyPaperOutcome.CombinedBatchCompleted;
        // Non-combined mandates must carry neither batch evidence nor any of the three combined
        // outcomes.
        if (!combined)
        {
            if (p.CombinedBatch is not null || started)
                throw new InvalidDataException("Combined paper evidence requires its combined mandate.");
            return;
        }
        if (p.Mandate.RefreshMode != StrategyPaperRefreshMode.OwnedSnapshotsPeriodicV2)
            throw new InvalidDataException("Combined paper dispatch requires owned periodic account snapshots.");
        var batch = p.CombinedBatch;
        // Without a batch, none of the dispatch phases may be recorded, because each of them needs
        // the batch it belongs to.
        if (batch is null)
        {
            if (started || p.Outcome is StrategyPaperOutcome.AttemptClaimed
              or StrategyPaperOutcome.Prepared or StrategyPaperOutcome.Submitted or
              StrategyPaperOutcome.Completed or StrategyPaperOutcome.RefreshStarted or
              StrategyPaperOutcome.RefreshCompleted)
                throw new InvalidDataException("Combined dispatch is missing its original batch.");
            return;
        }
        StrategyObservationHistoryContract.ValidateFrame(header, batch.Frame);
        var combinedDecision = batch.Frame.Decision?.Combined;
        // The batch must be keyed by its session and frame index and sit on the last recorded
        // frame, after the mandate's starting frame. It must be a non-context event with proposals
        // enabled, available after activation and no later than this record. Its member cursor
        // must run from 0 to the dispatch count.
        if (string.IsNullOrWhiteSpace(batch.ObservationPath) || combinedDecision is null ||
          batch.Id != BatchKey(header.SessionId, batch.Frame.Index) ||
          batch.Frame.Index != p.LastFrameIndex ||
          batch.Frame.Index <= p.Mandate.AfterFrameIndex ||
          !batch.Frame.ProposalsEnabled || batch.Frame.MarketEvent.IsContext ||
          batch.Frame.MarketEvent.AvailableAtUtc <= p.Mandate.ActivatedAtUtc ||
          batch.Frame.MarketEvent.AvailableAtUtc > p.UpdatedAtUtc ||
          batch.Member < 0 || batch.Member > combinedDecision.Dispatches.Count)
            throw new InvalidDataException("Combined paper batch identity, boundary or member differs.");
        // && binds tighter than ||, so these are three rules. A claimed attempt has a nonzero
        // attempt count and no intent yet. A started batch sits at member 0 without an intent. A
        // completed batch has moved past every dispatch.
        var invalidPhaseShape = p.Outcome == StrategyPaperOutcome.AttemptClaimed &&
          (p.IntentId is not null || p.Attempts == 0) ||
          p.Outcome == StrategyPaperOutcome.CombinedBatchStarted &&
          (batch.Member != 0 || p.IntentId is not null) ||
          p.Outcome == StrategyPaperOutcome.CombinedBatchCompleted &&
          batch.Member != combinedDecision.Dispatches.Count;
        // The five dispatch phases need a selected member whose decision is Eligible. The Member
        // == 0 test runs first, so Dispatches[Member - 1] is only read when that index lies in the
        // range checked above.
        var ineligibleDispatch = invalidPhaseShape is false &&
            p.Outcome is StrategyPaperOutcome.AttemptClaimed or StrategyPaperOutcome.Prepared or
              StrategyPaperOutcome.Submitted or
              StrategyPaperOutcome.RefreshStarted or StrategyPaperOutcome.RefreshCompleted &&
            (batch.Member == 0 ||
              combinedDecision.Dispatches[batch.Member - 1].Decision.Disposition !=
                StrategyObservationDisposition.Eligible);
        // A skipped member needs a selected member and no intent, and its decision must not be
        // Eligible.
        if (invalidPhaseShape || ineligibleDispatch || p.Outcome == StrategyPaperOutcome.CombinedMemberSkipped && (
            batch.Member == 0 || p.IntentId is not null ||
            combinedDecision.Dispatches[batch.Member - 1].Decision.Disposition ==
              StrategyObservationDisposition.Eligible))
            throw new InvalidDataException("Combined paper phase disagrees with its selected member.");
    }

    public static void ValidateProgress(
        StrategyPaperProgress before, StrategyPaperProgress after)
    {
        var a = before.CombinedBatch;
        var b = after.CombinedBatch;
        var active = after.State switch
        {
            StrategyPaperState.Stopped or StrategyPaperState.Faulted => false,
            _ => true,
        };
        // Once the run is Stopped or Faulted, a step may not change the batch evidence or the last
        // frame index.
        if (!active)
        {
            if (!Same(a, b) || before.LastFrameIndex != after.LastFrameIndex)
                throw new InvalidDataException("A stopped batch cannot change its proof.");
            return;
        }
        // These are the outcomes with no batch in flight; a new batch or an idle step may follow
        // only from one of them.
        var complete = before.Outcome is StrategyPaperOutcome.Skipped or
            StrategyPaperOutcome.IdleRefreshStarted or
            StrategyPaperOutcome.IdleRefreshCompleted or
            StrategyPaperOutcome.CombinedBatchCompleted;
        if (after.Outcome == StrategyPaperOutcome.CombinedBatchStarted)
        {
            // When b is null, b?.Member != 0 is true and the method throws, so b.Frame is never
            // read on null. A new batch must also move the frame index forward and, when
            // ResumeAfterUtc is set, use an event available strictly after it.
            if (!complete || b?.Member != 0 || after.LastFrameIndex <= before.LastFrameIndex ||
                after.ResumeAfterUtc is { } resume &&
                b.Frame.MarketEvent.AvailableAtUtc <= resume)
                throw new InvalidDataException(
                  "A combined batch must begin at a new admitted decision boundary.");
            return;
        }
        if (after.Outcome is StrategyPaperOutcome.Skipped or
            StrategyPaperOutcome.IdleRefreshStarted or
            StrategyPaperOutcome.IdleRefreshCompleted)
        {
            // This passes only when no batch remains after the step, and only for a complete
            // outcome moving to Skipped or IdleRefreshStarted, or for IdleRefreshStarted moving to
            // IdleRefreshCompleted. For example, Skipped to IdleRefreshCompleted throws.
            if ((!complete || after.Outcome == StrategyPaperOutcome.IdleRefreshCompleted) &&
                !(before.Outcome == StrategyPaperOutcome.IdleRefreshStarted &&
                  after.Outcome == StrategyPaperOutcome.IdleRefreshCompleted) ||
                b is not null)
                throw new InvalidDataException(
                  "An idle refresh or skipped decision cannot abandon an in-flight batch.");
            return;
        }
        // Every remaining step stays inside one batch: both records carry it, it matches field for
        // field apart from Member, and the frame index does not change.
        if (a is null || b is null || !Same(a with { Member = b.Member }, b) ||
            after.LastFrameIndex != before.LastFrameIndex)
            throw new InvalidDataException("Combined paper progress changed its original frame or batch.");
        var ready = after.Outcome is StrategyPaperOutcome.AttemptClaimed or
            StrategyPaperOutcome.CombinedMemberSkipped;
        // Moving to the next member by claim or skip is allowed only from RefreshCompleted,
        // CombinedBatchStarted or CombinedMemberSkipped, and only by exactly one. For example,
        // member 1 after RefreshCompleted may become member 2, never 3.
        if (ready)
        {
            if (before.Outcome is StrategyPaperOutcome.RefreshCompleted or
              StrategyPaperOutcome.CombinedBatchStarted or StrategyPaperOutcome.CombinedMemberSkipped &&
              b.Member == a.Member + 1)
                return;
            throw new InvalidDataException(
              "Combined members must be dispatched once in their recorded order after reconciliation.");
        }
        if (b.Member != a.Member)
            throw new InvalidDataException("A dispatch phase changed its member.");
        // A batch of two dispatches whose second decision is not Eligible goes through Started
        // (0), AttemptClaimed (1), Prepared, Submitted, RefreshStarted, RefreshCompleted,
        // CombinedMemberSkipped (2), CombinedBatchCompleted and then Completed.
        var legal = (before.Outcome, after.Outcome) switch
        {
            (StrategyPaperOutcome.AttemptClaimed, StrategyPaperOutcome.Prepared) => true,
            (StrategyPaperOutcome.Prepared, StrategyPaperOutcome.Submitted) => true,
            (StrategyPaperOutcome.Submitted, StrategyPaperOutcome.RefreshStarted) => true,
            (StrategyPaperOutcome.RefreshStarted, StrategyPaperOutcome.RefreshCompleted) => true,
            (StrategyPaperOutcome.RefreshCompleted, StrategyPaperOutcome.CombinedBatchCompleted) =>
              true,
            (StrategyPaperOutcome.RefreshCompleted, StrategyPaperOutcome.Completed) => true,
            (StrategyPaperOutcome.CombinedMemberSkipped, StrategyPaperOutcome.CombinedBatchCompleted) =>
              true,
            (StrategyPaperOutcome.CombinedBatchCompleted, StrategyPaperOutcome.Completed) => true,
            _ => false,
        };
        if (!legal) throw new InvalidDataException("Combined paper progress skipped a required phase.");
    }

    public static void ValidateSource(OrderIntent intent)
    {
        var source = intent.StrategySource;
        // Intents from any other method must not claim a combined member.
        if (source?.Method != "committed-combined-account-priority-v4")
        {
            if (source?.CombinedMember is not null)
                throw new InvalidDataException("Combined member identity requires its observation method.");
            return;
        }
        var member = source.CombinedMember;
        // A null member fails the member?.Member test before member! is read. Otherwise the member
        // must be 1 or 2 with one of the two strategies, and the draft's strategy must equal its
        // label. Both BatchId and Key must equal the keys recomputed from the source's session and
        // frame index.
        var member_ok = member?.Member is >= 1 and <= 2 &&
          member.Strategy is BacktestStrategy.FutureTrendFollowing or BacktestStrategy.AutoTrade &&
          !string.IsNullOrWhiteSpace(source.PaperMandateId) &&
          member.Label == intent.Plan.Draft.Strategy &&
          member.BatchId == BatchKey(source.SessionId, source.FrameIndex) &&
          source.Key == MemberKey(
            source.SessionId, source.FrameIndex, member!.Member);
        if (!member_ok) throw new InvalidDataException("Invalid combined strategy order source.");
    }

    public static void ValidateIntent(
        OrderIntent intent, StrategyPaperProgress progress)
    {
        ValidateSource(intent);
        var member = intent.StrategySource?.CombinedMember;
        if (member is null) return;
        var source = intent.StrategySource!;
        var header = progress.Mandate.Observation;
        var batch = progress.CombinedBatch;
        var valid_batch = batch is not null && member.Member == batch.Member &&
          member.BatchId == batch.Id;
        var decision = valid_batch ? batch!.Frame.Decision?.Combined : null;
        // The intent must match the batch that the progress record holds now. That covers the
        // member cursor and batch key, the mandate and session, and the frame hash, configuration
        // hash, paths, sequence and times taken from that batch's frame.
        if (!valid_batch || decision is null || member.Member > decision.Dispatches.Count ||
          source.PaperMandateId != progress.Mandate.Id ||
          source.SessionId != header.SessionId ||
          source.FrameIndex != batch!.Frame.Index ||
          source.FrameSha256 != Hash(batch.Frame) ||
          source.ConfigurationSha256 != Hash(header.Configuration) ||
          source.ObservationPath != batch.ObservationPath ||
          source.MarketRecordingPath != batch.Frame.RecordingPath ||
          source.MarketSequence != batch.Frame.MarketEvent.Sequence ||
          source.AvailableAtUtc != batch.Frame.MarketEvent.AvailableAtUtc ||
          source.ObservedAtUtc != batch.Frame.Context?.NowUtc)
            throw new InvalidDataException(
              "The combined intention does not belong to the claimed batch member.");
        // ValidateSource has shown Member is at least 1 and the check above caps it at the
        // dispatch count, so this index is in range.
        var expected = decision.Dispatches[member.Member - 1];
        // The draft and risk policy are compared by JSON text and the connection by equality. The
        // minimum entry interval must be the configured AutoTrade value for AutoTrade members and
        // zero for the other strategy.
        var limits_match = expected.Strategy == member.Strategy &&
          expected.StrategyLabel == member.Label &&
          Same(expected.Decision.Draft, intent.Plan.Draft) &&
          Same(header.Configuration.Risk, intent.Policy) &&
          intent.Plan.Connection == header.Configuration.Connection &&
          source.ValidUntilUtc == intent.Plan.Draft.GoodTillUtc &&
          source.MinimumEntryInterval == (member.Strategy == BacktestStrategy.AutoTrade
            ? header.Configuration.Signals.AutoTrade.MinimumEntryInterval
            : TimeSpan.Zero);
        if (!limits_match)
            throw new InvalidDataException(
              "The combined intention differs from its original member draft or limits.");
    }
}
