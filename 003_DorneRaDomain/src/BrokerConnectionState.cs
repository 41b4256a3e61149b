namespace DorneRa.Domain;

/// <summary>
/// Reconnecting is distinct from Connecting, so an initial attempt can be told apart from a
/// recovery after a drop.
/// </summary>
public enum BrokerConnectionState
{
    Disconnected,
    Connecting,
    Reconnecting,
    Connected,
    Faulted,
}
