/*
 * Licence gate: the enums describe gate state, mode, the action offered to the user and
 * entitlement status, and DesktopCommercialService turns entitlement-service calls into a
 * CommercialGateSnapshot. Each public operation runs through RunAsync, which contacts nothing
 * unless the mode is Enforced, builds the entitlement service on first use, and writes each
 * handled outcome to Snapshot. Results pass through Decide, which maps the allow decision and
 * result flags to a state and resolution. Handled exceptions become Failed or ActivationRequired
 * snapshots. Pairing takes two calls: PairAsync leaves the challenge in Snapshot and
 * PollPairingAsync reads it there, so a completed evaluation or activation in between replaces it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using DorneRa.Application.Updates;
using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

/// <summary>
/// Only AccessAllowed can open the gate. Checking is both the starting state and the interim state
/// while EvaluateAsync waits for the server.
/// </summary>
public enum CommercialGateState
{
    Disabled,
    Checking,
    AccessAllowed,
    ActivationRequired,
    PairingPending,
    Failed,
}

/// <summary>
/// Any mode other than Enforced makes RunAsync return a Disabled snapshot without creating or
/// calling the entitlement service.
/// </summary>
public enum CommercialGateMode
{
    DevelopmentDisabled,
    Enforced,
}

public enum CommercialResolution
{
    Retry,
    Pair,
    Relink,
    ManageSubscription,
    Support,
}

public enum EntitlementAccessStatus
{
    Pending,
    TrialActive,
    TrialExpired,
    Active,
    CancelAtPeriodEnd,
    PastDue,
    Denied,
    Revoked,
    Blocked,
}

public enum EntitlementAccessSource
{
    None,
    Server,
    SecureCache,
}

/// <summary>
/// The licence gate: it decides whether the application may be used. Only an Enforced evaluation
/// whose entitlement decision is allowed opens it (<see cref="CommercialGateState.AccessAllowed"/>);
/// every other mode, state, refusal or failure keeps it closed, with the message and resolution to
/// show the user.
/// </summary>
public sealed class DesktopCommercialService
{
    private readonly CommercialGateMode _mode;
    private readonly Func<IEntitlementService> _createService;
    private readonly string _appVersion;
    /// <summary>
    /// Built on first use inside RunAsync's try block, so a factory exception becomes a snapshot
    /// carrying its message. After a throw this stays null and the next call tries again.
    /// </summary>
    private IEntitlementService? _service;

    /// <param name="createService">
    /// Builds the entitlement service; it throws with the configuration's own message when the
    /// configuration is not valid, and the gate then reports that message.
    /// </param>
    public DesktopCommercialService(CommercialGateMode mode, Func<IEntitlementService> createService, string appVersion)
    {
        _mode = mode;
        _createService = createService;
        _appVersion = appVersion;
        Snapshot = new() { State = CommercialGateState.Checking, Message = "Checking access…" };
    }

    public CommercialGateSnapshot Snapshot { get; private set; }

    /// <summary>True only while a verified entitlement allows access.</summary>
    public bool IsApplicationAllowed => Snapshot.State == CommercialGateState.AccessAllowed && Snapshot.Access?.IsAllowed == true;

    /// <summary>Reads the secure cache, then asks the licence server (which falls back to the cache when offline).</summary>
    public Task<CommercialGateSnapshot> EvaluateAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async service =>
        {
            // While the refresh runs, Snapshot shows the cached reason in the Checking state, so
            // even cached allowed access does not open the gate.
            var cached = await service.GetCachedAccessAsync(cancellationToken);
            Snapshot = new() { State = CommercialGateState.Checking, Message = cached.Access.Reason, Access = cached.Access };
            // If the refresh throws, RunAsync replaces this interim snapshot with a failure
            // snapshot. Cancellation is rethrown unrecorded, which leaves the interim snapshot in
            // place.
            return Decide(await service.RefreshAsync(_appVersion, cancellationToken));
        });

    /// <summary>Registers this installation with the licence server.</summary>
    public Task<CommercialGateSnapshot> ActivateAsync(InstallationRegistration registration, CancellationToken cancellationToken = default) =>
        RunAsync(async service => Decide(await service.RegisterAsync(registration, cancellationToken)));

    /// <summary>Starts pairing this installation with an existing account.</summary>
    public Task<CommercialGateSnapshot> PairAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async service =>
        {
            var challenge = await service.CreatePairingAsync(cancellationToken);
            // Keeping the challenge in Pairing is what lets PollPairingAsync find its id. The
            // expiry shows hours and minutes only, such as 14:05 UTC.
            return new CommercialGateSnapshot
            {
                State = CommercialGateState.PairingPending,
                Message = $"Open {challenge.VerificationUri} and enter the code {challenge.UserCode} before {challenge.ExpiresAtUtc:HH:mm} UTC.",
                Pairing = challenge,
                Resolution = CommercialResolution.Pair,
            };
        });

    /// <summary>One poll of the pairing started by <see cref="PairAsync"/>.</summary>
    public Task<CommercialGateSnapshot> PollPairingAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async service =>
        {
            // Without a challenge this throws inside RunAsync, whose general handler records a
            // Failed snapshot with the Support resolution.
            var challenge = Snapshot.Pairing ?? throw new InvalidOperationException("No pairing is in progress.");
            var result = await service.PollPairingAsync(challenge.PairingId, cancellationToken);
            // Pending returns the current snapshot, so the challenge survives for the next poll.
            // Claimed without an entitlement, Expired and Denied all fall to the last arm.
            return result.Status switch
            {
                PairingStatus.Claimed when result.Entitlement is not null => Decide(result.Entitlement),
                PairingStatus.Pending => Snapshot,
                _ => new CommercialGateSnapshot
                {
                    State = CommercialGateState.ActivationRequired,
                    Message = $"The pairing ended ({result.Status}). Start a new pairing.",
                    Resolution = CommercialResolution.Pair,
                },
            };
        });

    private async Task<CommercialGateSnapshot> RunAsync(Func<IEntitlementService, Task<CommercialGateSnapshot>> step)
    {
        // Because _mode is fixed, a non-enforced instance answers Disabled to every call, and
        // IsApplicationAllowed never becomes true.
        if (_mode != CommercialGateMode.Enforced)
        {
            return Snapshot = new()
            {
                State = CommercialGateState.Disabled,
                Message = "Licensing is not enforced in this build, so no entitlement can be checked; the application stays locked.",
                Resolution = CommercialResolution.Support,
            };
        }

        try
        {
            _service ??= _createService();
            return Snapshot = await step(_service);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CommercialAccessException exception)
        {
            // NotPaired and Unauthorized give ActivationRequired, and every other kind gives
            // Failed. For example, Timeout gives Failed with Retry, Unauthorized gives
            // ActivationRequired with Relink, and an unlisted kind gives Failed with Support.
            return Snapshot = new()
            {
                State = exception.Kind is CommercialFailureKind.NotPaired or CommercialFailureKind.Unauthorized
                    ? CommercialGateState.ActivationRequired
                    : CommercialGateState.Failed,
                Message = exception.Message,
                Resolution = exception.Kind switch
                {
                    CommercialFailureKind.NotPaired => CommercialResolution.Pair,
                    CommercialFailureKind.Unauthorized => CommercialResolution.Relink,
                    CommercialFailureKind.Transport or CommercialFailureKind.Timeout or CommercialFailureKind.Cancelled
                        or CommercialFailureKind.RateLimited or CommercialFailureKind.ServiceFailure => CommercialResolution.Retry,
                    _ => CommercialResolution.Support,
                },
                CorrelationId = exception.CorrelationId,
                HttpStatus = exception.HttpStatus,
                ProblemType = exception.ProblemType,
                FailureKind = exception.Kind,
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // OutOfMemoryException is excluded from this handler and propagates. Only
            // HttpRequestException and CommercialClockSkewException suggest Retry, and only
            // HttpRequestException sets a failure kind, Transport.
            return Snapshot = new()
            {
                State = CommercialGateState.Failed,
                Message = exception.Message,
                Resolution = exception is HttpRequestException or CommercialClockSkewException
                    ? CommercialResolution.Retry
                    : CommercialResolution.Support,
                FailureKind = exception is HttpRequestException ? CommercialFailureKind.Transport : null,
            };
        }
    }

    private static CommercialGateSnapshot Decide(EntitlementRefreshResult result)
    {
        var access = result.Access;
        // IsAllowed is tested first, so an allowed result stays AccessAllowed even when
        // ClockSkewBlocked is set. A refusal is Failed for clock skew or Blocked, otherwise
        // ActivationRequired.
        var state = access.IsAllowed ? CommercialGateState.AccessAllowed
            : result.ClockSkewBlocked || access.Status == EntitlementAccessStatus.Blocked ? CommercialGateState.Failed
            : CommercialGateState.ActivationRequired;
        // Resolution priority: Retry when allowed or skew-blocked, Relink when re-registration or
        // revocation is flagged, Pair when Pending, else ManageSubscription. For example, a
        // refused Pending result flagged InstallationRevoked gives Relink.
        return new()
        {
            State = state,
            Message = access.Reason,
            Access = access,
            Resolution = access.IsAllowed || result.ClockSkewBlocked ? CommercialResolution.Retry
                : result.RequiresReregistration || result.InstallationRevoked ? CommercialResolution.Relink
                : access.Status == EntitlementAccessStatus.Pending ? CommercialResolution.Pair
                : CommercialResolution.ManageSubscription,
            CorrelationId = result.CorrelationId,
            AccountEmail = result.AccountEmail,
            AccountContextKnown = result.AccountContextKnown,
        };
    }
}
