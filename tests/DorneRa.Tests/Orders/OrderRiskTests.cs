/*
 * Checks entry risk, bracket protection and account stop-risk budgets against a fixture context
 * that holds the filled AIR bracket. New proposals are BNP buys of 10 at 60. Each result comes
 * from a validator, evaluator or calculator given a TradingRiskPolicy and that context.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;
using static DorneRa.Tests.Orders.OrderFixture;

namespace DorneRa.Tests.Orders;

public sealed class OrderRiskTests
{
    [Fact]
    public void Entry_risk_allows_a_sound_bracket_beside_a_protected_one_and_refuses_a_crossed_one_with_its_reasons()
    {
        var context = Context(Bracket());

        var allowed = OrderRiskValidator.Evaluate(Draft(Bnp, 60m, 58m, 64m), new TradingRiskPolicy(), context);
        Assert.True(allowed.Allowed, string.Join(" ", allowed.Reasons));
        // 10 shares at the 60 entry give the 600 notional.
        Assert.Equal(600m, allowed.OrderNotional);
        Assert.Equal(20.2m, allowed.StopRisk);

        // A stop of 61 sits above a buy entry of 60, and a two-day expiry exceeds the 24-hour
        // limit; both reasons must be reported together.
        var refused = OrderRiskValidator.Evaluate(
            Draft(Bnp, 60m, 61m, 64m) with { GoodTillUtc = Now.AddDays(2) }, new TradingRiskPolicy(), context);
        Assert.False(refused.Allowed);
        Assert.Contains("The stop and target must bracket the entry in the chosen direction.", refused.Reasons);
        Assert.Contains("Entry expiry must be in the next 24 hours.", refused.Reasons);
    }

    [Fact]
    public void An_unprotected_fill_blocks_new_entries_while_a_protected_bracket_does_not()
    {
        var bracket = Bracket();

        var covered = BracketProtectionEvaluator.EvaluateLive(bracket, Context(bracket));
        Assert.Equal(BracketProtectionState.StopCovered, covered.State);
        Assert.Equal(10m, covered.OpenQuantity);
        Assert.False(covered.BlocksNewEntries);

        // Cancelling only the stop leaves 10 filled shares unguarded, so the bracket becomes
        // PartiallyConfirmed and blocks any new entry, including the otherwise sound BNP draft.
        var exposed = Context(bracket, stopStatus: "Cancelled");
        var unprotected = BracketProtectionEvaluator.EvaluateLive(bracket, exposed);
        Assert.Equal(BracketProtectionState.PartiallyConfirmed, unprotected.State);
        Assert.True(unprotected.BlocksNewEntries);
        var report = OrderRiskValidator.Evaluate(Draft(Bnp, 60m, 58m, 64m), new TradingRiskPolicy(), exposed);
        Assert.Contains(report.Reasons, reason => reason.StartsWith("Bracket IBO-air: PartiallyConfirmed."));
    }

    [Fact]
    public void Account_stop_risk_adds_open_brackets_to_the_proposal_and_only_lets_a_stop_loosen_within_budget()
    {
        var context = Context(Bracket());

        var evidence = AccountStopRiskCalculator.Evaluate(Draft(Bnp, 60m, 58m, 64m),
            new TradingRiskPolicy { MaxAccountStopRisk = 30m }, context, 20.2m);
        // Existing risk is the AIR bracket's 20.2; adding the 20.2 passed in for the proposal
        // gives 40.4.
        Assert.True(evidence.Complete, string.Join(" ", evidence.Reasons));
        Assert.Equal(20.2m, evidence.ExistingRisk);
        Assert.Equal(40.4m, evidence.TotalRisk);

        var budgeted = Bracket(new TradingRiskPolicy { MaxAccountStopRisk = 25m });
        // Raising the stop from 48 to 49 narrows the projected risk to 10.2, within the 25 budget,
        // while lowering it to 47 is refused.
        var tightened = AccountStopRiskCalculator.EvaluateWorkingStopAmendment(budgeted, 49m, Context(budgeted));
        Assert.True(tightened.Allowed);
        Assert.Equal(10.2m, tightened.ProjectedTotal);
        Assert.False(AccountStopRiskCalculator.EvaluateWorkingStopAmendment(budgeted, 47m, Context(budgeted)).Allowed);
    }
}
