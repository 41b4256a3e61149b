/*
 * Contract for loading and saving a TradingDeskPresentation, with each operation asynchronous and
 * cancellable.
 */
namespace DorneRa.Persistence;

using DorneRa.Domain;

public interface ITradingDeskStore
{
    Task<TradingDeskPresentation> LoadAsync(CancellationToken token = default);
    Task SaveAsync(TradingDeskPresentation document, CancellationToken token = default);
}
