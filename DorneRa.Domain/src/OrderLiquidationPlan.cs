/*
 * Immutable record bundling a parent order's liquidation inputs: identities, quantities, observed
 * orders, review time and risk acknowledgment.
 */
namespace DorneRa.Domain;

public sealed record OrderLiquidationPlan(
    OrderIntent Parent,
    string Reference,
    BrokerConnectionIdentity Connection,
    string TradingGeneration,
    OrderIdReservation Reservation,
    decimal Quantity,
    decimal OpenQuantity,
    decimal AccountPosition,
    IReadOnlyList<ObservedOrder> PriorOrders,
    DateTimeOffset ReviewedAtUtc,
    bool UnprotectedRiskAcknowledged)
{
    /// <summary>
    /// Empty array when not set.
    /// </summary>
    public IReadOnlyList<ObservedOrder> OtherOrders { get; init; } = Array.Empty<ObservedOrder>();
}
