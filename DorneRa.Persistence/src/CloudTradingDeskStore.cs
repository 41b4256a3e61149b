/*
 * Serves ITradingDeskStore by passing each load and save, with its cancellation token, to the
 * given CloudSynchronizedSettingsStore and turning its result into a Task with AsTask.
 */
using System.Threading;
using System.Threading.Tasks;
using DorneRa.Domain;

namespace DorneRa.Persistence;

public sealed class CloudTradingDeskStore : ITradingDeskStore
{
    /// <summary>
    /// The constructor sets this store without a null check, and both methods forward to it.
    /// </summary>
    private CloudSynchronizedSettingsStore _settings;

    public CloudTradingDeskStore(CloudSynchronizedSettingsStore settings)
    {
        _settings = settings;
    }

    public Task<TradingDeskPresentation> LoadAsync(CancellationToken token = default)
        => _settings.LoadTradingDeskAsync(token).AsTask();

    public Task SaveAsync(TradingDeskPresentation document, CancellationToken token = default)
        => _settings.SaveTradingDeskAsync(document, token).AsTask();
}
