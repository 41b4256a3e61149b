using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>
/// Turns a verified entitlement into an access decision. The server's answer is good until
/// ExpiresAtUtc; the secure cache, used while the server cannot be reached, until OfflineUntilUtc.
/// Both are judged against trusted time, which a clock set back cannot lower.
/// </summary>
public sealed class EntitlementAccessPolicy
{
    private readonly TimeProvider _timeProvider;

    public EntitlementAccessPolicy(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public EntitlementAccessDecision Evaluate(
        EntitlementSnapshot entitlement,
        EntitlementAccessSource source,
        DateTimeOffset trustedTimeUtc)
    {
        var now = trustedTimeUtc >= _timeProvider.GetUtcNow() ? trustedTimeUtc : _timeProvider.GetUtcNow();
        var until = source == EntitlementAccessSource.SecureCache ? entitlement.OfflineUntilUtc : entitlement.ExpiresAtUtc;
        var granting = entitlement.Status is EntitlementAccessStatus.Active or EntitlementAccessStatus.TrialActive
            or EntitlementAccessStatus.CancelAtPeriodEnd or EntitlementAccessStatus.PastDue;
        var allowed = source != EntitlementAccessSource.None && granting && now < until;
        return new()
        {
            IsAllowed = allowed,
            Status = entitlement.Status,
            Source = source,
            AccessUntilUtc = until,
            Features = allowed ? entitlement.Features : [],
            Reason = allowed ? $"Access is granted until {until:yyyy-MM-dd HH:mm} UTC."
                : !granting ? $"The subscription does not grant access ({entitlement.Status})."
                : source == EntitlementAccessSource.SecureCache
                    ? "The offline access period has ended. Connect to the internet to check access."
                    : "The entitlement has expired.",
        };
    }

    /// <summary>No usable credential or entitlement: nothing is granted.</summary>
    public static EntitlementAccessDecision NoCredential(string reason) => new()
    {
        IsAllowed = false,
        Status = EntitlementAccessStatus.Pending,
        Source = EntitlementAccessSource.None,
        Reason = reason,
    };
}
