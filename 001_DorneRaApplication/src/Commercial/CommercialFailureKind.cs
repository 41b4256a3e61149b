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
    SecureStorageFailure
}
