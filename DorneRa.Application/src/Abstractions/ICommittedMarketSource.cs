/*
 * Lets a caller subscribe to committed market events, with a capacity defaulting to 10000, then
 * stream them and inspect any recorded Failure.
 */
namespace DorneRa.Application.Abstractions;

public interface ICommittedMarketSource
{
    Task<ICommittedMarketSubscription> SubscribeCommittedAsync(
        int capacity = 10000, CancellationToken token = default);
}

public interface ICommittedMarketSubscription : IAsyncDisposable
{
    Exception? Failure { get; }
    IAsyncEnumerable<CommittedMarketEvent> ReadAllAsync(
        CancellationToken token = default);
}
