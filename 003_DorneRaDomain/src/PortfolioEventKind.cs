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
}
