namespace DorneRa.Application.Commercial;

/// <summary>
/// Provider-neutral verification challenge. The desktop opens only the HTTPS
/// verification URI returned by the app and localizes user_code internally.
/// </summary>
public sealed record PairingChallenge
{
    public required Guid PairingId { get; init; }

    /// <summary>Canonical Base32 code without display separators.</summary>
    public required string UserCode { get; init; }

    public required Uri VerificationUri { get; init; }
    /// <summary>
    /// After this time the challenge and its user code no longer apply.
    /// </summary>
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>
    /// Wait interval before polling for the pairing result.
    /// </summary>
    public required TimeSpan PollAfter { get; init; }
}

public sealed record PairingResult
{
    public required PairingStatus Status { get; init; }
    /// <summary>
    /// Null when pairing has not produced an entitlement refresh.
    /// </summary>
    public EntitlementRefreshResult? Entitlement { get; init; }
}
