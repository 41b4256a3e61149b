namespace DorneRa.IB.Transport.Official;

/// <summary>Why an official API connection attempt was refused before a session existed.</summary>
public enum OfficialIbConnectionFailureReason
{
    /// <summary>The transport already holds a live connection.</summary>
    AlreadyConnected,
    /// <summary>TWS still holds a socket for this client id whose handshake never completed.</summary>
    SocketOccupiedIncomplete,
    /// <summary>TWS still holds a stale socket for this client id.</summary>
    SocketOccupiedStale,
    /// <summary>Every candidate client id was taken.</summary>
    NoFreeClientId,
}

public sealed class OfficialIbConnectionException(
    OfficialIbConnectionFailureReason reason,
    string message,
    Exception? innerException = null) : InvalidOperationException(message, innerException)
{
    public OfficialIbConnectionFailureReason Reason { get; } = reason;
}
