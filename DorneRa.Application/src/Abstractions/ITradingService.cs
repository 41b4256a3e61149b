/*
 * Reports asynchronously whether the trading service is currently available.
 */
namespace DorneRa.Application.Abstractions;

public interface ITradingService
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
