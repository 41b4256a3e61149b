namespace DorneRa.Application.Commercial;

/// <summary>
/// Local validated entitlement material.
/// </summary>
public sealed record EntitlementSnapshot
{
    public required Guid EntitlementId { get; init; }
    public required Guid LicenseId { get; init; }
    public required Guid InstallationId { get; init; }
    public required string KeyId { get; init; }
    public required EntitlementAccessStatus Status { get; init; }
    public required IReadOnlyList<string> Features { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>
    /// Offline grace limit, kept apart from ExpiresAtUtc so access can outlast a server outage
    /// without extending the entitlement itself.
    /// </summary>
    public required DateTimeOffset OfflineUntilUtc { get; init; }
    public string? PlanId { get; init; }
    public DateTimeOffset? PaidThroughUtc { get; init; }
}

/// <summary>
/// Local decision used to avoid blocking an in-progress trading session on transient server outage.
/// </summary>
public sealed record EntitlementAccessDecision
{
    public bool IsAllowed { get; init; }
    /// <summary>
    /// Defaults to Denied so a decision built without an explicit status never grants access by
    /// accident.
    /// </summary>
    public EntitlementAccessStatus Status { get; init; } = EntitlementAccessStatus.Denied;
    public EntitlementAccessSource Source { get; init; }
    public DateTimeOffset? AccessUntilUtc { get; init; }
    /// <summary>
    /// Empty rather than null, so callers can enumerate features without a null check when access
    /// is denied.
    /// </summary>
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    public required string Reason { get; init; }
}

public sealed record EntitlementRefreshResult
{
    public string? AccountEmail { get; init; }

    /// <summary>
    /// True when the caller has supplied account context. A false value indicates a
    /// cache-only/offline result that must never clear the visible entitlement state.
    /// </summary>
    public bool AccountContextKnown { get; init; }
    /// <summary>
    /// Always present, even when the server was not reached, so the caller has a decision to act
    /// on.
    /// </summary>
    public required EntitlementAccessDecision Access { get; init; }
    /// <summary>
    /// Null when no validated snapshot is available.
    /// </summary>
    public EntitlementSnapshot? Entitlement { get; init; }
    public bool ServerReached { get; init; }
    public string? CorrelationId { get; init; }

    /// <summary>
    /// True when the server cryptographically identified this installation as revoked.
    /// Only the current installation's signed cache may produce this decision, so a stale
    /// revocation from another computer cannot remove the local access snapshot.
    /// </summary>
    public bool InstallationRevoked { get; init; }

    /// <summary>The server refused the installation credential (401/403): register again.</summary>
    public bool RequiresReregistration { get; init; }

    /// <summary>The local clock differs too far from the server's; access is blocked until it is corrected.</summary>
    public bool ClockSkewBlocked { get; init; }
}
