/*
 * Declares the broker order operations. Brackets use order-id reservations with a currency check,
 * a send and a release. Protection, liquidation, amendment and cancellation paths are optional.
 * Only Snapshot and the five bracket members must be implemented. Every other member has a default
 * body that throws NotSupportedException, except the two currency checks, which return false.
 */
using System;
using DorneRa.Domain;
using System.Threading.Tasks;
using System.Threading;

namespace DorneRa.Application.Abstractions;

public interface IBrokerOrderClient
{
    BrokerSessionSnapshot Snapshot { get; }
    Task<OrderIdReservation> ReserveBracketIdsAsync(CancellationToken cancellationToken = default);
    bool IsReservationCurrent(PreparedBracket plan);
    void ReleaseReservation(OrderIdReservation reservation);
    Task SendBracketAsync(PreparedBracket plan, CancellationToken cancellationToken = default);

    /// <summary>
    /// These defaults are plain expression bodies, so they throw at call time instead of returning
    /// a faulted task. A caller sees the exception before any await.
    /// </summary>
    Task<OrderIdReservation> ReserveProtectionIdAsync(
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Protection reservation is not supported.");

    /// <summary>
    /// Returning false by default means a transport without protection support never reports a
    /// protection reservation as current.
    /// </summary>
    bool IsProtectionReservationCurrent(OrderProtectionPlan plan) => false;

    Task SendProtectionAsync(
        OrderProtectionPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Protection is not supported.");

    Task<OrderIdReservation> ReserveLiquidationIdAsync(
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Liquidation reservation is not supported.");

    bool IsLiquidationReservationCurrent(OrderLiquidationPlan plan) => false;

    Task SendLiquidationAsync(
        OrderLiquidationPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Liquidation is not supported.");

    /// <summary>
    /// This review returns a structured OrderAmendmentNativeReview, while ReviewAmendmentAsync
    /// below returns only a string.
    /// </summary>
    Task<OrderAmendmentNativeReview> ReviewAmendmentWithQuantityEvidenceAsync(
        OrderAmendmentPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Complete OCA amendment review is not supported.");

    Task<string> ReviewAmendmentAsync(
        OrderAmendmentPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Native amendment review is not supported.");

    /// <summary>
    /// Amendment and cancellation take a caller-supplied operationId alongside the plan.
    /// </summary>
    Task AmendOrderAsync(
        string operationId,
        OrderAmendmentPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Order amendment is not supported.");

    Task CancelOrderAsync(
        string operationId,
        OrderCancellationPlan plan,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Order cancellation is not supported by this transport.");
}
