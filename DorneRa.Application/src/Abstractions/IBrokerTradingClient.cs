/*
 * Trading-event capture contract, shaped like the portfolio one: observe an account and
 * generation, stream TradingEvent values, then stop observing or, where supported, stop and drain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IBrokerTradingClient
{
    BrokerSessionSnapshot Snapshot { get; }
    IAsyncEnumerable<TradingEvent> ReadTradingEventsAsync(
        CancellationToken cancellationToken = default);
    Task ObserveTradingAsync(
        string account, string generation,
        CancellationToken cancellationToken = default);
    Task StopObservingTradingAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Defaults to false, matching the default StopAndDrainTradingAsync, which throws
    /// NotSupportedException at call time.
    /// </summary>
    bool SupportsTradingDrain => false;

    Task StopAndDrainTradingAsync(
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Acknowledged trading capture drain is not supported.");
}
