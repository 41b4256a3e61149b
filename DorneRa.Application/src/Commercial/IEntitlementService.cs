/*
 * Contract for the licence server client. Registration, re-registration of a revoked installation,
 * refresh by app version and reading cached access each yield an EntitlementRefreshResult. Pairing
 * creates a challenge and then polls it by its id.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

public interface IEntitlementService
{
    Task<EntitlementRefreshResult> ReregisterRevokedAsync(
        InstallationRegistration registration,
        CancellationToken cancellationToken = default);
    Task<EntitlementRefreshResult> RegisterAsync(
        InstallationRegistration registration,
        CancellationToken cancellationToken = default);
    Task<EntitlementRefreshResult> RefreshAsync(
        string appVersion,
        CancellationToken cancellationToken = default);
    Task<EntitlementRefreshResult> GetCachedAccessAsync(
        CancellationToken cancellationToken = default);
    Task<PairingChallenge> CreatePairingAsync(CancellationToken cancellationToken = default);
    Task<PairingResult> PollPairingAsync(Guid pairingId, CancellationToken cancellationToken = default);
}
