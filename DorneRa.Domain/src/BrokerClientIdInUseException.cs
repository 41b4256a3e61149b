namespace DorneRa.Domain;

/// <summary>
/// Raised only when IBKR explicitly rejects a connection because the requested
/// client id is already owned by another live connection to the same endpoint.
/// </summary>
public sealed class BrokerClientIdInUseException : InvalidOperationException
{
    public const int ErrorCode = 326;

    /// <summary>
    /// ClientId carries the rejected id so the caller can retry with a different one.
    /// </summary>
    public BrokerClientIdInUseException(int clientId, string message)
        : base(message)
    {
        ClientId = clientId;
    }

    public int ClientId { get; }
}
