using System.Collections.Generic;

namespace DorneRa.Domain;

/// <summary>
/// Supplies passive snapshots of the production durable market-capture queue.
/// </summary>
/// <remarks>
/// This small domain contract lets the broker-settings pane display real
/// producer-thread health without depending on the Infrastructure recorder or
/// publishing the recorder's mutable internal state.
/// </remarks>
public interface IMarketCaptureHealthProvider
{
    /// <summary>
    /// Returns one snapshot per queue; an empty list means no queue is reported. Snapshots are
    /// read-only views, so callers cannot change recorder state through them.
    /// </summary>
    IReadOnlyList<MarketCaptureQueueSnapshot> GetMarketCaptureHealth();
}
