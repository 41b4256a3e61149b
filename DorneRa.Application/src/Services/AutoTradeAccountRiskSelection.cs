using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Lets the captured account choose among the market-admissible AutoTrade candidates: in rank
/// order each one gets its bracket and pre-trade risk check against the reservations of earlier
/// proposals, and the first that passes is selected unless an account-level reason blocks them all.
/// </summary>
public static class AutoTradeAccountRiskSelection
{
    public static AutoTradeAccountSelection Evaluate(AutoTradeDecision auto, StrategyObservationConfiguration config,
        OrderRiskContext risk, List<string> accountReasons, IReadOnlyList<BracketDraft> reservations)
    {
        if (auto.Reason != AutoTradeDecisionReason.Candidate) return new([], null);
        // Pacing considers only claims for this strategy label on the bound connection; a claim
        // dated after now also blocks.
        var lastClaim = risk.Ledger.Intents.Where(i => i.TransmissionClaimedAtUtc != null && i.Plan.Draft.Strategy == config.StrategyLabel && i.Plan.Connection == config.Connection)
            .Select(i => i.TransmissionClaimedAtUtc).Max();
        if (lastClaim is { } claimed && (claimed > risk.NowUtc || risk.NowUtc - claimed < config.Signals.AutoTrade.MinimumEntryInterval))
            accountReasons.Add("AutoTrade is paced by a recorded transmission claim for this account and strategy.");
        var evaluated = new List<AutoTradeAccountCandidate>();
        foreach (var candidate in auto.Candidates.Where(candidate => candidate.Exclusions.Count == 0))
        {
            var key = candidate.Input.Instrument.StableKey;
            var reasons = new List<string>();
            BracketDraft? draft = null;
            OrderRiskReport? report = null;
            try
            {
                var state = risk.Market.FirstOrDefault(s => s.Instrument.StableKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The candidate has no captured market state.");
                draft = ObservedBracketBuilder.Build(config, state, auto.Direction,
                    AutoTradeSelection.Quantity(config.Signals.AutoTrade, candidate.Input), auto.AvailableAtUtc);
                report = OrderRiskValidator.EvaluateReserved(draft, config.Risk, risk, reservations);
                reasons.AddRange(report.Reasons);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OverflowException or ArgumentOutOfRangeException)
            {
                reasons.Add($"Cannot construct the observed bracket: {ex.Message}");
            }
            evaluated.Add(new(key, draft, report, reasons));
            // The first candidate that passes ends the search; an account-level reason leaves it
            // unselected.
            if (reasons.Count == 0)
                return new(evaluated, accountReasons.Count == 0 ? key : null);
        }
        return new(evaluated, null);
    }
}
