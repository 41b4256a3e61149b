/*
 * Opens a committed-market subscription primed with history from a UTC date. The subscription
 * exposes its history boundary and is disposed asynchronously.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IPrimedCommittedMarketSource
{
    Task<IPrimedCommittedMarketSubscription> SubscribeWithHistoryAsync(
        DateOnly fromUtcDate,
        int capacity = 10_000,
        CancellationToken token = default);
}

public interface IPrimedCommittedMarketSubscription : ICommittedMarketSubscription, IAsyncDisposable
{
    CommittedMarketHistoryBoundary History { get; }
}
