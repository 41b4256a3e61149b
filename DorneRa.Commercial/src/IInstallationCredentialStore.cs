/*
 * Declares async load, save and delete of the installation credential state; LoadAsync may yield
 * null.
 */
namespace DorneRa.Commercial;

public interface IInstallationCredentialStore
{
    Task<InstallationCredentialState?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(InstallationCredentialState state, CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);
}
