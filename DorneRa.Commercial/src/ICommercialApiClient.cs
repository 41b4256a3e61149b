/*
 * Declares the commercial API calls: register an installation, check its entitlement from the
 * installation id, token, app version and any current entitlement id, and create or look up a
 * pairing challenge using the installation token.
 */
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

public interface ICommercialApiClient
{
    Task<RegistrationApiResult> RegisterAsync(InstallationRegistration registration, CancellationToken cancellationToken);

    Task<EntitlementApiResult> CheckAsync(
        Guid installationId,
        string installationToken,
        string appVersion,
        Guid? currentEntitlementId,
        CancellationToken cancellationToken);

    Task<PairingChallenge> CreatePairingAsync(string installationToken, CancellationToken cancellationToken);

    Task<PairingApiResult> GetPairingAsync(Guid pairingId, string installationToken, CancellationToken cancellationToken);
}
