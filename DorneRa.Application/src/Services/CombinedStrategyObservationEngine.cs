using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Observes a combined profile: each committed event goes to the FutureTrend and AutoTrade member
/// engines in the profile's priority order, against one captured account. A member that becomes
/// eligible reserves its bracket for the members after it; the summary decision is the first
/// eligible member, or the first member that decided.
/// </summary>
public sealed class CombinedStrategyObservationEngine
{
    private readonly BacktestStrategyPriority _priority;
    private readonly IReadOnlyList<(BacktestStrategy Strategy, string Label, StrategyObservationEngine Engine)> _members;

    public CombinedStrategyObservationEngine(StrategyObservationConfiguration configuration, IBenchmarkPriceIndex? benchmarkIndex = null)
    {
        if (configuration.Signals.Strategy != BacktestStrategy.Combined || configuration.Signals.StrategyPriority is not { } priority ||
            !Enum.IsDefined(priority) || configuration.CombinedLabels is not { } labels ||
            string.IsNullOrWhiteSpace(labels.FutureTrend) || string.IsNullOrWhiteSpace(labels.AutoTrade) || labels.FutureTrend == labels.AutoTrade)
            throw new ArgumentException("A combined observation needs its priority and two distinct member labels.");
        _priority = priority;
        // Each member is an ordinary single-strategy observation under its own label; its
        // constructor checks the account, connection and bracket settings.
        StrategyObservationEngine Member(BacktestStrategy strategy, string label) => new(configuration with
        {
            StrategyLabel = label,
            CombinedLabels = null,
            Signals = configuration.Signals with { Strategy = strategy, StrategyPriority = null, AutoTradeAdmission = null }
        }, StrategyObservationMethods.SignalComponentFreshness, benchmarkIndex);
        var futureTrend = (BacktestStrategy.FutureTrendFollowing, labels.FutureTrend, Member(BacktestStrategy.FutureTrendFollowing, labels.FutureTrend));
        var autoTrade = (BacktestStrategy.AutoTrade, labels.AutoTrade, Member(BacktestStrategy.AutoTrade, labels.AutoTrade));
        _members = priority == BacktestStrategyPriority.FutureTrendFirst ? [futureTrend, autoTrade] : [autoTrade, futureTrend];
    }

    public StrategyObservationFrame Process(CommittedMarketEvent source, bool proposalsEnabled, Func<OrderRiskContext> capture)
    {
        // Both members read the same captured account, taken once when the first of them decides.
        OrderRiskContext? captured = null;
        OrderRiskContext Capture() => captured ??= capture();
        var reservations = new List<BracketDraft>();
        var dispatches = new List<CombinedObservationDispatch>();
        StrategyObservationFrame? first = null;
        foreach (var (strategy, label, engine) in _members)
        {
            var frame = engine.ProcessReserved(source, proposalsEnabled, Capture, reservations.ToArray());
            first ??= frame;
            if (frame.Decision is not { } decision) continue;
            dispatches.Add(new(strategy, label, decision, reservations.ToArray()));
            if (decision.Disposition == StrategyObservationDisposition.Eligible && decision.Draft is { } draft)
                reservations.Add(draft);
        }
        if (dispatches.Count == 0) return first!;
        var summary = (dispatches.FirstOrDefault(d => d.Decision.Disposition == StrategyObservationDisposition.Eligible) ?? dispatches[0]).Decision;
        return first! with
        {
            Context = captured,
            Decision = summary with { Combined = new(_priority, dispatches) }
        };
    }
}
