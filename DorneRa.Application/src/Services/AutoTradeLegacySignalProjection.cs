using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class AutoTradeLegacySignalProjection
{
    public static DashboardCapacity? ProjectCapacity(
        StrategyObservationConfiguration? configuration,
        StrategyObservationSnapshot? snapshot)
    {
        // Capacity is projected only for a live AutoTrade observation with a connection, account,
        // label and a slot count between 1 and 1,000; anything else yields null.
        if (configuration is null
            || configuration.Signals?.Strategy is not BacktestStrategy.AutoTrade
            || snapshot is not { State: StrategyObservationState.Observing }
            || configuration.Connection is null
            || string.IsNullOrWhiteSpace(configuration.Account)
            || configuration.Risk.MaxPositionSlots is < 1 or > 1_000
            || string.IsNullOrWhiteSpace(configuration.StrategyLabel))
        {
            return null;
        }
        // Copy the committed observation scope only. WinForms AccountParameters
        // loads the persisted max_close_slots row, logs the out-of-range case
        // at ERROR, and falls back to the saved default. Do
        // not split and parse the observation's singular P/x/y tuple here: an
        // ordinary multiplex scope would exceed the WinForms tuple grammar.
        return new DashboardCapacity(
            configuration.Account,
            configuration.Connection,
            configuration.StrategyLabel,
            configuration.Risk.MaxPositionSlots);
    }

    public static DashboardObservation? Project(
        StrategyObservationConfiguration? configuration,
        StrategyObservationSnapshot? snapshot)
    {
        if (configuration is null || snapshot is not { State: StrategyObservationState.Observing }
            || snapshot.LastDecision is not { } decision)
            return null;
        // Combined strategies take the label from the AutoTrade entry of the combined labels;
        // other strategies have no label and so project nothing.
        var label = configuration.Signals.Strategy switch
        {
            BacktestStrategy.AutoTrade => configuration.StrategyLabel,
            BacktestStrategy.Combined => configuration.CombinedLabels?.AutoTrade,
            _ => null
        };
        if (Project(decision) is { } signal && !string.IsNullOrWhiteSpace(label))
            return new DashboardObservation(
                configuration.Account, configuration.Connection, label,
                snapshot.LastDecisionFrameIndex, signal,
                configuration.Signals.AutoTrade.MaximumTrendAge);
        return null;
    }

    public static Signal? Project(StrategyObservationDecision? decision)
    {
        // A direct AutoTrade refresh wins; otherwise only the first AutoTrade dispatch of a
        // combined decision is used.
        var refresh = decision?.AutoTrade ?? decision?.Combined?.Dispatches.FirstOrDefault(
            dispatch => dispatch.Strategy == BacktestStrategy.AutoTrade)?.Decision.AutoTrade;
        if (refresh is null) return null;
        var last = refresh.MarketLast; var open = refresh.MarketOpen;
        var relativeStrength = refresh.MarketRelativeStrength;
        // Market direction is the sign of last minus open; a flat market (last equal to open)
        // counts as rising.
        var direction = last >= open ? 1 : -1;
        var frPositive = relativeStrength > 0;
        // The expected currency is EUR when relative strength and market direction agree in sign,
        // otherwise USD.
        var currency = frPositive == (direction > 0) ? "EUR" : "USD";
        // A signal is valid only when both prices are positive, relative strength is present and
        // non-zero, and the refresh's own direction and currency both match what these inputs
        // imply.
        var valid = last > 0m && open > 0m && relativeStrength is not null
            && relativeStrength != 0m && refresh.Direction == direction
            && refresh.Currency == currency;
        var detail =
            $"Committed AutoTrade market signal at {refresh.AvailableAtUtc.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC. "
            + $"Last/open {Number(last)}/{Number(open)}; relative strength {Number(relativeStrength)}. "
            + "WinForms displays FR/US and BULL/BEAR from these inputs.";
        return valid
            ? new Signal(
                refresh.Currency == "EUR" ? "FR" : "US",
                direction > 0 ? "BULL" : "BEAR", refresh.AvailableAtUtc, detail)
            // WinForms leaves the previous label text and only grays their
            // colors after market-data disconnect; project inconsistent live
            // evidence as unavailable instead of a confident trend.
            : new("—", "—", refresh.AvailableAtUtc, detail + " Signal inputs are unavailable or inconsistent.");
    }

    /// <summary>
    /// Invariant culture and up to six decimals keep the detail text identical on every locale, for
    /// example 1.2345678 becomes "1.234568".
    /// </summary>
    private static string Number(decimal? value) =>
        value?.ToString("0.######", CultureInfo.InvariantCulture) ?? "unavailable";

    /// <summary>
    /// Market is "FR", "US" or "—" and Trend is "BULL", "BEAR" or "—".
    /// </summary>
    public sealed record Signal(
        string Market, string Trend, DateTimeOffset AvailableAtUtc, string Detail);

    public sealed record DashboardObservation(
        string Account,
        BrokerConnectionIdentity? Connection,
        string StrategyLabel,
        long FrameIndex,
        Signal Signal,
        TimeSpan MaximumAge);

    /// <summary>
    /// The read-only broker/account/label scope AutoTrade would validate in
    /// WinForms before loading max_close_slots. This intentionally carries no
    /// decision or signal state.
    /// </summary>
    public sealed record DashboardCapacity(
        string Account,
        BrokerConnectionIdentity? Connection,
        string StrategyLabel,
        int MaximumSlots);
}
