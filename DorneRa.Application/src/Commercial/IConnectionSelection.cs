using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

/// <summary>Resolves and publishes the IB connection for commercial sync devices.</summary>
public interface IConnectionSelection
{
    /// <summary>
    /// Takes the local options and resolves the connection to use.
    /// </summary>
    Task<BrokerSessionOptions> ResolveAsync(BrokerSessionOptions local, CancellationToken cancellationToken = default);
    /// <summary>
    /// Publishes the chosen options to the other synchronized devices.
    /// </summary>
    Task PublishAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default);
    Task SynchronizeAsync(CancellationToken cancellationToken = default);
}
