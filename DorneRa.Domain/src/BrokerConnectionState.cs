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
    /// <summary>Connected, but a feed waits or the link to the broker was lost.</summary>
    Degraded,
    /// <summary>Market capture is paused; account checks are blocked until it resumes.</summary>
    PausingCapture,
    /// <summary>A requested disconnect is under way; it never triggers a reconnect.</summary>
    Disconnecting,
}
