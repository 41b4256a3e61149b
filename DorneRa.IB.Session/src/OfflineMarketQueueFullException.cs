namespace DorneRa.IB.Session;

/// <summary>
/// The queue of market data held while offline is full, so the recording backlog cannot be
/// drained; the reconnect loop treats it as final and stops with the session Faulted.
/// </summary>
public sealed class OfflineMarketQueueFullException(string message) : Exception(message);
