/*
 * Portfolio capture contract: subscribe for an account and generation, stream PortfolioEvent
 * values, then unsubscribe or, where supported, stop and drain.
 */
using System;
using DorneRa.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace DorneRa.Application.Abstractions;

public interface IBrokerPortfolioClient
{
    BrokerSessionSnapshot Snapshot { get; }
    IAsyncEnumerable<PortfolioEvent> ReadPortfolioEventsAsync(
        CancellationToken cancellationToken = default);
    Task SubscribePortfolioAsync(
        string account, string generation,
        CancellationToken cancellationToken = default);
    Task UnsubscribePortfolioAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers can test this flag before calling StopAndDrainPortfolioAsync, whose default throws
    /// NotSupportedException at call time rather than faulting a task.
    /// </summary>
    bool SupportsPortfolioDrain => false;

    Task StopAndDrainPortfolioAsync(
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Acknowledged portfolio capture drain is not supported.");
}
