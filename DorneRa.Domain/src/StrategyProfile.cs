/*
 * Binding strategy settings to an account and broker connection yields an observation
 * configuration. A profile stores those settings under an id, name, revision and update time
 * together with a SHA-256 string.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record StrategyProfileSettings(
    [property: JsonRequired] string StrategyLabel, [property: JsonRequired] BacktestConfiguration Signals,
    [property: JsonRequired] TradingRiskPolicy Risk)
    {
    /// <summary>Required for a Combined profile; download labels never carry member roles.</summary>
    public CombinedObservationLabels? CombinedLabels { get; init; }
    /// <summary>
    /// Every setting, including a null CombinedLabels, is copied as is; only the account and
    /// connection come from the caller.
    /// </summary>
    public StrategyObservationConfiguration Bind(string account, BrokerConnectionIdentity connection) => new()
        { Account = account, Connection = connection, StrategyLabel = StrategyLabel,
            Signals = Signals, Risk = Risk, CombinedLabels = CombinedLabels };
    }

public sealed record StrategyProfile(
    [property: JsonRequired] Guid Id, [property: JsonRequired] string Name,
    [property: JsonRequired] long Revision, [property: JsonRequired] DateTimeOffset UpdatedUtc,
    [property: JsonRequired] StrategyProfileSettings Settings,
    [property: JsonRequired] string SettingsSha256);
