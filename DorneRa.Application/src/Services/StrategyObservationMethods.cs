namespace DorneRa.Application.Services;

/// <summary>
/// The observation methods an engine can reproduce. The first dispatches the single market
/// candidate; the component-freshness and combined methods let the captured account choose among
/// the AutoTrade candidates.
/// </summary>
public static class StrategyObservationMethods
{
    public const string SignalDispatchRisk = "committed-signal-dispatch-risk-v1";
    public const string SignalComponentFreshness = "committed-signal-component-freshness-v3";
    public const string CombinedAccountPriority = "committed-combined-account-priority-v4";

    public static bool Supported(string method) =>
        method is SignalDispatchRisk or SignalComponentFreshness or CombinedAccountPriority;

    public static bool SelectsUsingAccount(string method) =>
        method is SignalComponentFreshness or CombinedAccountPriority;
}
