using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>The platform credential store could not be used; no plaintext fallback exists.</summary>
public sealed class CredentialStoreUnavailableException(string message, Exception? innerException = null)
    : CommercialAccessException(CommercialFailureKind.SecureStorageFailure, message, innerException: innerException);
