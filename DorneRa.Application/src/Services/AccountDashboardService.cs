using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Whether the dashboard shows live observation or a recording.
/// </summary>
public enum AccountDashboardSource
{
    LiveObservation,
    Recording,
}

public enum AccountDashboardSummaryTone
{
    Neutral,
    Positive,
    Negative,
}

/// <summary>
/// Builds the account dashboard from one portfolio and one trading-ledger snapshot. It only
/// reads: bracket states come from the protection evaluator and risk from the observed stop-risk
/// budget, and nothing is counted unless the two snapshots are complete, current and match.
/// </summary>
public sealed class AccountDashboardService(AccountDashboardConfiguration? configuration = null, TimeProvider? clock = null)
{
    private readonly AccountDashboardConfiguration _configuration = configuration ?? new();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Live observation needs the connected session the snapshots belong to; a recording is read
    /// at its own position time.
    /// </summary>
    public AccountDashboardExport Build(AccountDashboardSource source, BrokerSessionSnapshot? session,
        PortfolioSnapshot portfolio, TradingLedgerSnapshot ledger, DateTimeOffset? positionUtc = null)
    {
        var now = positionUtc ?? _clock.GetUtcNow();
        var maxAge = TimeSpan.FromSeconds(_configuration.MaximumAgeSeconds);
        var account = portfolio.Account;
        var live = source == AccountDashboardSource.LiveObservation;
        bool complete = ObservedAccountSnapshots.Complete(account, portfolio, ledger, now, maxAge)
            && (!live || session is { State: BrokerConnectionState.Connected, ConnectedAtUtc: not null }
                && BrokerConnectionIdentity.From(session).Key == portfolio.Connection);
        var policy = new TradingRiskPolicy
        {
            Currency = _configuration.Currency, MaxAccountStopRisk = _configuration.StopRiskBudget,
            MaxAccountAge = maxAge, MaxPositionSlots = _configuration.MaximumSlots
        };
        var stopRisk = AccountStopRiskCalculator.Observe(account, policy, portfolio, ledger, now);
        var intents = ledger.Intents.Where(item => item.Plan.Draft.Account == account).ToArray();
        var brackets = intents.Select(intent => BracketProtectionEvaluator.EvaluateObserved(
            intent, portfolio, ledger, now, maxAge)).ToArray();
        var strategies = complete ? intents.GroupBy(intent => intent.Plan.Draft.Strategy, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => Strategy(group.Key, [.. group.Select(intent => intent.Id)], brackets, stopRisk))
            .ToArray() : [];
        var values = complete ? portfolio.Values.Where(value => value.Currency == _configuration.Currency)
            .Select(value => new AccountDashboardValue(value.Key, value.Number)).ToArray() : [];
        // Occupied slots count like the entry risk check: nonzero positions plus working entries.
        int? occupied = complete
            ? portfolio.Positions.Count(position => position.Quantity != 0) + AccountEntryOccupancy.EntryOrders(ledger, account).Count
            : null;
        var result = new AccountDashboardResult(account, portfolio.Connection, now, complete, occupied, stopRisk,
            values, strategies, brackets);
        return new AccountDashboardExport(_configuration,
            new AccountDashboardInput(live ? AccountDashboardInputSource.AccountUpdateFeed : AccountDashboardInputSource.Recording,
                session, portfolio, ledger), result);
    }

    private static AccountDashboardStrategy Strategy(string label, IReadOnlyList<string> ids,
        IReadOnlyList<BracketProtectionAssessment> brackets, AccountStopRiskEvidence stopRisk)
    {
        var own = brackets.Where(item => ids.Contains(item.IntentId, StringComparer.Ordinal)).ToArray();
        int open = own.Count(item => item.State == BracketProtectionState.StopCovered && item.OpenQuantity > 0);
        int awaiting = own.Count(item => item.State == BracketProtectionState.AwaitingEntry);
        // Risk is known only when each outstanding bracket has its own verified component.
        var outstanding = own.Where(item => item.State is BracketProtectionState.StopCovered or BracketProtectionState.AwaitingEntry).ToArray();
        var components = stopRisk.Components.Where(item => ids.Contains(item.IntentId, StringComparer.Ordinal)).ToArray();
        decimal? risk = stopRisk.Complete && outstanding.All(item => components.Any(component => component.IntentId == item.IntentId))
            ? components.Sum(item => item.Risk) : null;
        return new AccountDashboardStrategy(label, open, awaiting,
            own.Count(item => item.State == BracketProtectionState.Closed),
            own.Count(item => item.BlocksNewEntries), risk, ids);
    }
}
