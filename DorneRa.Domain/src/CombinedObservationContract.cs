/*
 * Checks that a strategy observation frame's combined-account evidence is self-consistent. Only
 * headers using the combined v4 method may carry it. For those headers, member dispatches are
 * checked against the configured priority order, labels and account, and the reservations each
 * member saw are rebuilt from earlier eligible drafts. The frame's top-level decision must then
 * equal the selected member's decision. Violations throw InvalidDataException, and frames without
 * a decision pass unchecked.
 */
using System.Text.Json;

namespace DorneRa.Domain;

public static class CombinedObservationContract
{
    public static void ValidateFrame(StrategyObservationHeader header, StrategyObservationFrame frame)
    {
        var combinedFormat = header.Method == "committed-combined-account-priority-v4";
        var decision = frame.Decision;
        if (decision is null)
            return;
        if (!combinedFormat)
        {
            if (decision.Combined is not null)
                throw new InvalidDataException("Combined evidence requires the combined observation format.");
            return;
        }

        var combined = decision.Combined;
        // One or two dispatches are allowed, and the priority must equal the configured one and be
        // a defined enum value.
        if (combined is null
            || combined.Dispatches is not { Count: > 0 and <= 2 }
            || combined.Priority != header.Configuration.Signals.StrategyPriority
            || !Enum.IsDefined(combined.Priority)
            || header.Configuration.CombinedLabels is not { } labels
            || frame.Context is null)
            throw new InvalidDataException("Missing combined account priority or member decisions.");

        var order = combined.Priority == BacktestStrategyPriority.FutureTrendFirst
            ? new[] { BacktestStrategy.FutureTrendFollowing, BacktestStrategy.AutoTrade }
            : new[] { BacktestStrategy.AutoTrade, BacktestStrategy.FutureTrendFollowing };
        var expectedReservations = new List<BracketDraft>();
        var previousOrder = -1;
        foreach (var member in combined.Dispatches)
        {
            // IndexOf returns -1 for a strategy outside the order, which is not above the starting
            // previousOrder of -1. Unknown strategies and repeated or reversed members therefore
            // all fail the strictly increasing check.
            var memberOrder = Array.IndexOf(order, member.Strategy);
            var expectedLabel = member.Strategy == BacktestStrategy.FutureTrendFollowing
                ? labels.FutureTrend
                : labels.AutoTrade;
            if (memberOrder <= previousOrder || member.StrategyLabel != expectedLabel)
                throw new InvalidDataException("Combined member order, ownership or prior reservations differ.");

            var memberDecision = member.Decision;
            // Reservations are compared as JSON text: the first member must have seen none, and
            // the second must have seen exactly the first member's draft if that member was
            // eligible.
            if (memberDecision is null
                || memberDecision.Combined is not null
                || (memberDecision.FutureTrend is not null) != (member.Strategy == BacktestStrategy.FutureTrendFollowing)
                || (memberDecision.AutoTrade is not null) != (member.Strategy == BacktestStrategy.AutoTrade)
                || memberDecision.Draft is { } memberDraft
                    && (memberDraft.Account != header.Configuration.Account
                        || memberDraft.Strategy != member.StrategyLabel)
                || JsonSerializer.Serialize(member.ReservationsBefore) != JsonSerializer.Serialize(expectedReservations))
                throw new InvalidDataException("Combined member order, ownership or prior reservations differ.");
            previousOrder = memberOrder;

            if (memberDecision.Disposition == StrategyObservationDisposition.Eligible)
            {
                if (!frame.ProposalsEnabled
                    || memberDecision.Draft is null
                    || memberDecision.Risk is not { Allowed: true }
                    || memberDecision.Reasons.Count != 0)
                    throw new InvalidDataException("An admissible combined proposal needs its enabled, accepted risk proof.");
                expectedReservations.Add(memberDecision.Draft);
            }
        }

        // The summary follows the first eligible member in priority order, or the first member if
        // none is eligible; e.g. with AutoTrade ineligible and FutureTrend eligible, the
        // FutureTrend decision must match once Combined is cleared.
        var selected = combined.Dispatches.FirstOrDefault(d =>
            d.Decision.Disposition == StrategyObservationDisposition.Eligible)
            ?? combined.Dispatches[0];
        if (JsonSerializer.Serialize(decision with { Combined = null })
            != JsonSerializer.Serialize(selected.Decision))
            throw new InvalidDataException("Combined summary differs from its ordered decisions.");
    }
}

/// <summary>
/// Every property is JsonRequired, so deserializing JSON that lacks any of them fails.
/// </summary>
public sealed record CombinedPaperMemberSource(
    [property: System.Text.Json.Serialization.JsonRequired] string BatchId,
    [property: System.Text.Json.Serialization.JsonRequired] int Member,
    [property: System.Text.Json.Serialization.JsonRequired] BacktestStrategy Strategy,
    [property: System.Text.Json.Serialization.JsonRequired] string Label);
