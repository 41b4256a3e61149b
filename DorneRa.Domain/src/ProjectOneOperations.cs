/*
 * Positional records describe a scheduled close: its target, evidence gathered at one moment, and
 * a progress entry pairing a definition and occurrence with a phase, timestamp and message.
 */
namespace DorneRa.Domain;

public sealed record ScheduledCloseTarget(
    string ParentIntentId,
    string Account,
    string Connection,
    string InstrumentKey,
    bool CancellationAndMarketRiskAcknowledged);

public sealed record ScheduledCloseEvidence(
    string TradingGeneration,
    string PortfolioGeneration,
    DateTimeOffset ObservedAtUtc,
    decimal OpenQuantity,
    decimal AccountPosition,
    IReadOnlyList<ObservedOrder> Orders);

public sealed record ScheduledCloseProgress(
    SessionTaskDefinition Definition,
    SessionOccurrence Occurrence,
    ScheduledClosePhase Phase,
    DateTimeOffset UpdatedAtUtc,
    string Message)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they stay null unless
    /// given in an object initializer.
    /// </summary>
    public string? CommandId { get; init; }

    public ScheduledCloseEvidence? Evidence { get; init; }
}
