namespace DorneRa.Domain;

/// <summary>
/// Skipped is a terminal outcome separate from Succeeded and Failed.
/// </summary>
public enum BrokerOperationState
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Skipped,
    /// <summary>Stopped before it finished, as on a disconnect; queued work is kept.</summary>
    Cancelled,
}
