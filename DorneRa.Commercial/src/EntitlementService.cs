/*
 * Manages this installation's licence credentials. It registers with the commercial API, refreshes
 * and verifies signed entitlements, falls back to a locally cached entitlement when the server is
 * unreachable, and runs account pairing. All persistent state is one InstallationCredentialState
 * record in the credential store; each public method loads it and writes back `with` copies, and
 * fields hold only dependencies. A signed entitlement passes the verifier against the installation
 * id before it is cached or evaluated. The access policy then turns the verified snapshot plus a
 * trusted time into an access decision.
 */
using System.Net.Http;

using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

public sealed class EntitlementService : IEntitlementService
{
    private readonly ICommercialApiClient _apiClient;
    private readonly IInstallationCredentialStore _credentialStore;
    private readonly EntitlementVerifier _verifier;
    /// <summary>
    /// Built from the same time provider as the service, so policy decisions and the trusted-time
    /// calculations here read one clock.
    /// </summary>
    private readonly EntitlementAccessPolicy _accessPolicy;
    private readonly TimeProvider _timeProvider;

    public EntitlementService(
        ICommercialApiClient apiClient,
        IInstallationCredentialStore credentialStore,
        EntitlementVerifier verifier,
        TimeProvider? timeProvider = null)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _verifier = verifier;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _accessPolicy = new(_timeProvider);
    }

    /// <summary>
    /// Registers once per stored identity and returns the first access decision; a record whose
    /// installation id is empty, left by a reset or an earlier failed attempt, is reused rather
    /// than rejected.
    /// </summary>
    public async Task<EntitlementRefreshResult> RegisterAsync(
        InstallationRegistration registration,
        CancellationToken cancellationToken = default)
    {
        var current = await _credentialStore.LoadAsync(cancellationToken);
        if (current is not null && current.InstallationId != Guid.Empty)
        {
            throw new InvalidOperationException("This installation is already registered.");
        }

        // Reusing the stored raw key keeps the device identity stable across re-registration; a
        // new key is created only when no record exists at all.
        var deviceKey = current?.DeviceKey ?? DeviceKeyDerivation.CreateRawKey();
        if (current is null)
        {
            current = new()
            {
                InstallationId = Guid.Empty,
                InstallationToken = string.Empty,
                DeviceKey = deviceKey,
                HighestTrustedTimeUtc = _timeProvider.GetUtcNow()
            };
            // Persisting the placeholder before the network call means a failed request leaves the
            // raw key stored, so the next attempt reuses it instead of minting another.
            await _credentialStore.SaveAsync(current, cancellationToken);
        }

        // Only the derived form of the key leaves the process; the raw key stays in the store.
        var result = await _apiClient.RegisterAsync(
            registration with { DeviceKey = DeviceKeyDerivation.Derive(deviceKey) },
            cancellationToken);

        var registeredState = new InstallationCredentialState
        {
            InstallationId = result.InstallationId,
            InstallationToken = result.InstallationToken,
            DeviceKey = deviceKey,
            CachedEntitlement = null,
            HighestTrustedTimeUtc = result.ServerTimeUtc
        };
        // Saved before the clock and entitlement checks, so if they throw, the installation stays
        // registered with the server's id and token, and a repeat RegisterAsync throws "already
        // registered".
        await _credentialStore.SaveAsync(registeredState, cancellationToken);

        // Clock skew is not caught here; CommercialClockSkewException reaches the caller.
        ValidateLocalClock(result.ServerTimeUtc);
        // Example: server 12:00, local clock 11:58 gives a trusted time of 12:00.
        var trustedTime = Max(result.ServerTimeUtc, _timeProvider.GetUtcNow());

        // A registration without an entitlement is reported as pending; nothing further is cached.
        if (result.Entitlement is null)
        {
            return new()
            {
                Access = new()
                {
                    IsAllowed = false,
                    Status = EntitlementAccessStatus.Pending,
                    Source = EntitlementAccessSource.Server,
                    Reason = "This installation is pending account activation."
                },
                ServerReached = true
            };
        }

        var verified = _verifier.Verify(result.Entitlement, result.InstallationId);
        ValidateServerTime(result.ServerTimeUtc, verified);
        await _credentialStore.SaveAsync(
            registeredState with
            {
                CachedEntitlement = result.Entitlement,
                HighestTrustedTimeUtc = trustedTime
            },
            cancellationToken);
        return Result(verified, EntitlementAccessSource.Server, trustedTime, serverReached: true);
    }

    public async Task<EntitlementRefreshResult> RefreshAsync(
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var state = await _credentialStore.LoadAsync(cancellationToken);
        // Uses the same registration test as RequireCredentialAsync but returns a no-credential
        // result instead of throwing.
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(state.InstallationToken))
        {
            return Missing("This installation is not registered.");
        }

        try
        {
            // Sends the id of the cached entitlement only if it still verifies; a missing or
            // rejected cache sends null.
            var response = await _apiClient.CheckAsync(
                state.InstallationId, state.InstallationToken, appVersion,
                TryVerifyCached(state)?.EntitlementId, cancellationToken);
            // The clock is checked before the entitlement, so a skewed local clock surfaces as
            // ClockSkewBlocked rather than as a verification failure.
            ValidateLocalClock(response.ServerTimeUtc);
            if (response.Entitlement is null)
            {
                throw new InvalidOperationException("The entitlement response did not include a signed entitlement.");
            }

            var verified = _verifier.Verify(response.Entitlement, state.InstallationId);
            ValidateServerTime(response.ServerTimeUtc, verified);
            // Example: stored mark 10:00, issued 10:05, local 10:03 gives 10:05.
            var trustedTime = Max(
                Max(state.HighestTrustedTimeUtc, verified.IssuedAtUtc),
                _timeProvider.GetUtcNow());
            await _credentialStore.SaveAsync(
                state with
                {
                    CachedEntitlement = response.Entitlement,
                    HighestTrustedTimeUtc = trustedTime
                },
                cancellationToken);

            var pendingActivation = state.CachedEntitlement is null;
            return Result(
                verified,
                pendingActivation ? EntitlementAccessSource.Server : EntitlementAccessSource.Server,
                trustedTime,
                serverReached: true) with
            {
                AccountEmail = response.AccountEmail,
                AccountContextKnown = response.AccountContextKnown
            };
        }
        catch (CommercialApiException exception) when (
            exception.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // A refused credential does not fall back to the cache; the caller is told to
            // re-register.
            return new()
            {
                Access = new()
                {
                    IsAllowed = false,
                    Status = EntitlementAccessStatus.Pending,
                    Reason = $"The licence server refused this installation's credential: {exception.Message}"
                },
                ServerReached = true,
                RequiresReregistration = true
            };
        }
        catch (CommercialClockSkewException exception)
        {
            return new()
            {
                Access = new()
                {
                    IsAllowed = false,
                    Status = EntitlementAccessStatus.Blocked,
                    Reason = exception.Message
                },
                ServerReached = true,
                ClockSkewBlocked = true
            };
        }
        catch (Exception exception) when (IsConnectivityFailure(exception, cancellationToken))
        {
            // Network failures are answered from the cached entitlement, marked as not reaching
            // the server.
            return await EvaluateCacheAsync(state, serverReached: false, cancellationToken);
        }
        catch (CommercialApiException exception) when ((int?)exception.StatusCode >= 500)
        {
            return await EvaluateCacheAsync(state, serverReached: false, cancellationToken);
        }
    }

    public async Task<EntitlementRefreshResult> GetCachedAccessAsync(
        CancellationToken cancellationToken = default)
    {
        // A record with an empty installation id still reaches EvaluateCacheAsync; with no cached
        // entitlement it yields Missing there.
        var state = await _credentialStore.LoadAsync(cancellationToken);
        return state is null
            ? Missing("This installation is not registered.")
            : await EvaluateCacheAsync(state, serverReached: false, cancellationToken);
    }

    public async Task<EntitlementRefreshResult> ReregisterRevokedAsync(
        InstallationRegistration registration,
        CancellationToken cancellationToken = default)
    {
        // Both the revoked flag from the entitlement and a Revoked access status are required
        // before the identity is reset.
        var refresh = await RefreshAsync(registration.AppVersion, cancellationToken);
        if (!refresh.InstallationRevoked || refresh.Access.Status != EntitlementAccessStatus.Revoked)
        {
            throw new InvalidOperationException("This installation is not confirmed revoked. Check access again.");
        }

        // Reloaded because RefreshAsync may have just saved a newer record.
        var state = await RequireCredentialAsync(cancellationToken);
        await ResetRegistrationPreservingDeviceKeyAsync(state, cancellationToken);
        return await RegisterAsync(registration, cancellationToken);
    }

    /// <summary>
    /// Starts pairing an existing account to this installation.
    /// </summary>
    public async Task<PairingChallenge> CreatePairingAsync(CancellationToken cancellationToken = default)
    {
        var state = await RequireCredentialAsync(cancellationToken);
        return await _apiClient.CreatePairingAsync(state.InstallationToken, cancellationToken);
    }

    /// <summary>
    /// One poll of a previously created pairing. The signed entitlement of an approved pairing is
    /// verified before it is accepted and cached.
    /// </summary>
    public async Task<PairingResult> PollPairingAsync(
        Guid pairingId,
        CancellationToken cancellationToken = default)
    {
        var state = await RequireCredentialAsync(cancellationToken);
        var result = await _apiClient.GetPairingAsync(pairingId, state.InstallationToken, cancellationToken);
        // Statuses other than Claimed are passed through without touching stored state.
        if (result.Status != PairingStatus.Claimed)
        {
            return new()
            {
                Status = result.Status
            };
        }

        var signedEntitlement = result.Entitlement
            ?? throw new InvalidOperationException("The claimed pairing did not include an entitlement.");
        // Verified against this installation's id, so an entitlement issued for another
        // installation is rejected before caching.
        var verified = _verifier.Verify(signedEntitlement, state.InstallationId);
        var trustedTime = Max(
            Max(state.HighestTrustedTimeUtc, verified.IssuedAtUtc),
            _timeProvider.GetUtcNow());
        await _credentialStore.SaveAsync(
            state with
            {
                CachedEntitlement = signedEntitlement,
                HighestTrustedTimeUtc = trustedTime
            },
            cancellationToken);
        return new()
        {
            Status = PairingStatus.Claimed,
            Entitlement = Result(
                verified,
                EntitlementAccessSource.Server,
                trustedTime,
                serverReached: true)
        };
    }

    /// <summary>
    /// Offline evaluation; a rejected cache becomes a no-credential result instead of an exception,
    /// so callers always get an answer.
    /// </summary>
    private async Task<EntitlementRefreshResult> EvaluateCacheAsync(
        InstallationCredentialState state,
        bool serverReached,
        CancellationToken cancellationToken)
    {
        if (state.CachedEntitlement is null)
        {
            return Missing("No signed entitlement is cached for this installation.");
        }

        try
        {
            var verified = _verifier.Verify(state.CachedEntitlement, state.InstallationId);
            var trustedTime = Max(state.HighestTrustedTimeUtc, _timeProvider.GetUtcNow());
            // Writes only when the local clock has moved past the stored mark. Example: stored
            // 10:00, local 09:30 gives trusted 10:00 and no write, so winding the clock back does
            // not extend access.
            if (trustedTime > state.HighestTrustedTimeUtc)
            {
                await _credentialStore.SaveAsync(
                    state with { HighestTrustedTimeUtc = trustedTime },
                    cancellationToken);
            }
            return Result(verified, EntitlementAccessSource.SecureCache, trustedTime, serverReached);
        }
        catch (EntitlementVerificationException exception)
        {
            return new()
            {
                Access = EntitlementAccessPolicy.NoCredential(
                    $"The cached entitlement was rejected: {exception.Message}"),
                ServerReached = serverReached
            };
        }
    }

    /// <summary>
    /// Best-effort lookup for the check request; a missing or invalid cache yields null rather than
    /// an error.
    /// </summary>
    private EntitlementSnapshot? TryVerifyCached(InstallationCredentialState state)
    {
        if (state.CachedEntitlement is null)
        {
            return null;
        }
        try
        {
            return _verifier.Verify(state.CachedEntitlement, state.InstallationId);
        }
        catch (EntitlementVerificationException)
        {
            return null;
        }
    }

    /// <summary>
    /// InstallationRevoked comes from the entitlement's own status, independent of what the policy
    /// decides for the trusted time.
    /// </summary>
    private EntitlementRefreshResult Result(
        EntitlementSnapshot entitlement,
        EntitlementAccessSource source,
        DateTimeOffset trustedTime,
        bool serverReached)
    {
        return new()
        {
            Access = _accessPolicy.Evaluate(entitlement, source, trustedTime),
            Entitlement = entitlement,
            ServerReached = serverReached,
            InstallationRevoked = entitlement.Status == EntitlementAccessStatus.Revoked
        };
    }

    /// <summary>
    /// Registered means a non-empty installation id and a non-blank token; anything else throws.
    /// </summary>
    private async Task<InstallationCredentialState> RequireCredentialAsync(CancellationToken cancellationToken)
    {
        var state = await _credentialStore.LoadAsync(cancellationToken);
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(state.InstallationToken))
        {
            throw new InvalidOperationException("This installation is not registered.");
        }
        return state;
    }

    private Task ResetRegistrationPreservingDeviceKeyAsync(
        InstallationCredentialState state,
        CancellationToken cancellationToken)
    {
        // RegisterAsync reuses whatever raw key is stored, so an invalid key would carry into the
        // new registration; recovery stops here instead.
        if (!DeviceKeyDerivation.IsValidRawKey(state.DeviceKey))
        {
            throw new CredentialStoreUnavailableException(
                "The secure device identity is unavailable; automatic credential recovery was refused.");
        }

        // Keep the device identity. Only the installation token and cached entitlement are replaced.
        return _credentialStore.SaveAsync(
            state with
            {
                InstallationId = Guid.Empty,
                InstallationToken = string.Empty,
                CachedEntitlement = null
            },
            cancellationToken);
    }

    /// <summary>
    /// Used for an absent record or absent cache; reports the server as not reached.
    /// </summary>
    private static EntitlementRefreshResult Missing(string reason)
    {
        return new()
        {
            Access = EntitlementAccessPolicy.NoCredential(reason),
            ServerReached = false
        };
    }

    /// <summary>
    /// HttpRequestException, or a cancellation the caller did not request, such as a request
    /// timeout, counts as a connectivity failure. A caller-requested cancellation is excluded so it
    /// propagates.
    /// </summary>
    private static bool IsConnectivityFailure(Exception exception, CancellationToken cancellationToken)
    {
        return exception is HttpRequestException ||
            (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// Duration makes the five-minute tolerance symmetric. Example: server 12:00 with issue time
    /// 11:54 is six minutes apart and throws.
    /// </summary>
    private static void ValidateServerTime(DateTimeOffset serverTimeUtc, EntitlementSnapshot entitlement)
    {
        if ((serverTimeUtc.ToUniversalTime() - entitlement.IssuedAtUtc).Duration() > TimeSpan.FromMinutes(5))
        {
            throw new EntitlementVerificationException("The server clock is inconsistent with the signed entitlement.");
        }
    }

    /// <summary>
    /// Same five-minute symmetric window as ValidateServerTime, but against the local clock and
    /// with a distinct exception that RefreshAsync maps to ClockSkewBlocked.
    /// </summary>
    private void ValidateLocalClock(DateTimeOffset serverTimeUtc)
    {
        if ((serverTimeUtc.ToUniversalTime() - _timeProvider.GetUtcNow().ToUniversalTime()).Duration()
            > TimeSpan.FromMinutes(5))
        {
            throw new CommercialClockSkewException(
                "Your system clock differs significantly from dornera.example. Correct the date, time and time zone, then retry activation.");
        }
    }

    /// <summary>
    /// On equal instants the left argument is returned; the two are interchangeable then.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right)
    {
        return left >= right ? left : right;
    }
}
