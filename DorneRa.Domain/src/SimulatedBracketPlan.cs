/*
 * Immutable record for a simulated bracket order: entry limit, stop and target prices, timing
 * window and trailing distance, with init-only properties for quote, contract and risk details.
 */
using System;

namespace DorneRa.Domain;

public sealed record SimulatedBracketPlan(
    string Id,
    string InstrumentKey,
    int Direction,
    decimal Quantity,
    decimal EntryLimit,
    decimal StopPrice,
    decimal TargetPrice,
    decimal Multiplier,
    decimal Tick,
    long SignalSequence,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ActiveAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? LiquidateAtUtc,
    decimal TrailingDistance)
{
    public long EntryQuoteSequence { get; init; }
    public DateTimeOffset EntryQuoteTimestampUtc { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null, so it is never null when an initializer leaves
    /// it unset.
    /// </summary>
    public string Currency { get; init; } = string.Empty;
    public string SecurityType { get; init; } = string.Empty;
    public int ConId { get; init; }
    public string Strategy { get; init; } = "Future Trend Following";
    /// <summary>
    /// Stays null when no conversion evidence is supplied at creation.
    /// </summary>
    public FxConversionEvidence? RiskConversion { get; init; }
    public SimulatedPortfolioRisk? AdmissionRisk { get; init; }
}
