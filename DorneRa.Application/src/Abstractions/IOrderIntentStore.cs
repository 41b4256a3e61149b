/*
 * Defines five stores with the same shape for order intents, cancellations, amendments,
 * protections and liquidations. Each creates a record, fetches one by string id, lists all, and
 * moves a record to a new state through TransitionAsync. Each transition is given the state the
 * caller expects the stored record to hold, so a caller must pass the state it last read, not the
 * target state. The stores are separate contracts, so one implementation need not serve all five.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IOrderIntentStore
{
    Task CreateAsync(OrderIntent intent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable intent, so callers must handle a null result for an id.
    /// </summary>
    Task<OrderIntent?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderIntent>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The intent argument carries the updated record, while expectedState names the state the
    /// stored copy should be in before the change.
    /// </summary>
    Task TransitionAsync(OrderIntent intent, OrderIntentState expectedState, CancellationToken cancellationToken = default);
}

/// <summary>
/// Same create, get, list and transition contract, for cancellation intents.
/// </summary>
public interface IOrderCancellationStore
{
    Task CreateAsync(OrderCancellationIntent intent, CancellationToken cancellationToken = default);
    Task<OrderCancellationIntent?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderCancellationIntent>> ListAsync(CancellationToken cancellationToken = default);
    Task TransitionAsync(OrderCancellationIntent intent, OrderCancellationState expectedState, CancellationToken cancellationToken = default);
}

/// <summary>
/// Same contract again, keyed on amendment states.
/// </summary>
public interface IOrderAmendmentStore
{
    Task CreateAsync(OrderAmendmentIntent intent, CancellationToken cancellationToken = default);
    Task<OrderAmendmentIntent?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderAmendmentIntent>> ListAsync(CancellationToken cancellationToken = default);
    Task TransitionAsync(OrderAmendmentIntent intent, OrderAmendmentState expectedState, CancellationToken cancellationToken = default);
}

/// <summary>
/// Same contract, for protection intents.
/// </summary>
public interface IOrderProtectionStore
{
    Task CreateAsync(OrderProtectionIntent intent, CancellationToken cancellationToken = default);
    Task<OrderProtectionIntent?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderProtectionIntent>> ListAsync(CancellationToken cancellationToken = default);
    Task TransitionAsync(OrderProtectionIntent intent, OrderProtectionState expectedState, CancellationToken cancellationToken = default);
}

/// <summary>
/// Same contract, for liquidation intents.
/// </summary>
public interface IOrderLiquidationStore
{
    Task CreateAsync(OrderLiquidationIntent intent, CancellationToken cancellationToken = default);
    Task<OrderLiquidationIntent?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderLiquidationIntent>> ListAsync(CancellationToken cancellationToken = default);
    Task TransitionAsync(OrderLiquidationIntent intent, OrderLiquidationState expectedState, CancellationToken cancellationToken = default);
}
