/*
 * Lets a broker client switch to ordered delivery and stream its market messages.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IOrderedBrokerMarketClient
{
    void EnableOrderedMarketDelivery();
    IAsyncEnumerable<BrokerMarketMessage> ReadMarketEventsAsync(CancellationToken cancellationToken = default);
}
