using System.Buffers.Binary;
using System.Security.Cryptography;
using DorneRa.Application.Updates;
using DorneRa.Domain;

namespace DorneRa.Application.Commercial;

/// <summary>
/// Gate state that decides whether the application may be used.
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
/// DevelopmentDisabled turns the gate off; Enforced applies it.
/// </summary>
public enum CommercialGateMode
{
    DevelopmentDisabled,
    Enforced,
}

/// <summary>
/// Action offered to the user to resolve a commercial failure.
/// </summary>
public enum CommercialResolution
{
    Retry,
    Pair,
    Relink,
    ManageSubscription,
    Support,
}

/// <summary>
/// Subscription access states returned by the entitlement service.
/// </summary>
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

/// <summary>
/// Whether access came from the server or from the secure cache.
/// </summary>
public enum EntitlementAccessSource
{
    None,
    Server,
    SecureCache,
}
