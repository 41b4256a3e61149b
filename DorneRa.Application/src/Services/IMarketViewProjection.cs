/*
 * Builds a market view projection from a request synchronously, with optional cancellation.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public interface IMarketViewProjection
{
    MarketViewProjectionResult Build(
        MarketViewProjectionRequest request,
        CancellationToken token = default);
}
