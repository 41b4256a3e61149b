namespace DorneRa.Domain;

public enum PortfolioEventKind
{
    /// <summary>
    /// The Complete members mark the end of a snapshot sequence that SnapshotStarted begins.
    /// </summary>
    AccountValue,
    Position,
    ValuesComplete,
    PositionsComplete,
    Invalidated,
    Error,
    Reconciliation,
    ConnectionRestored,
    SnapshotStarted,
    BrokerPnl,
    /// <summary>
    /// Durable capture failure observed through portfolio state invalidation. The broker
    /// connection remains authoritative and continues processing ordinary events.
    /// </summary>
    Capture,
    /// <summary>Keep-alive from the broker; it changes no value.</summary>
    Heartbeat,
    /// <summary>Capture stopped; the last snapshot is kept but may be outdated.</summary>
    Stopped,
    /// <summary>The broker subscription began; a note only, no value.</summary>
    SubscriptionStarted,
    /// <summary>The broker subscription failed; a note only, no value.</summary>
    SubscriptionFailed,
}
