namespace DorneRa.Application.Commercial;

/// <summary>
/// Reported on CommercialGateSnapshot and CommercialAccessException to classify why a commercial
/// call failed.
/// </summary>
public enum CommercialFailureKind
{
    Transport,
    Timeout,
    Cancelled,
    UnknownBaseUrl,
    NotPaired,
    Unauthorized,
    BadRequest,
    Conflict,
    ServiceFailure,
    MalformedContract,
    SecureStorageFailure,
    /// <summary>The server asked the client to slow down (HTTP 429).</summary>
    RateLimited,
    /// <summary>The server refused the request for another client-side reason.</summary>
    RequestRejected
}
