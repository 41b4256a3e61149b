namespace DorneRa.Domain;

/// <summary>
/// Names the claim contract under which a strategy-paper session may obtain a deliberate
/// refresh of its own account and portfolio snapshots --- the mode is a property of the
/// persisted session, never a shared workstation mode or a second notion of "done".
/// </summary>
/// <remarks>Legacy sessions persist nothing and predate this type: their absent field
/// deserializes to <see cref="OwnedSnapshotsAfterSubmissionV1"/>, which keeps the historical
/// durable-claim-before-Submit contract unchanged. New paper strategy sessions are created as
/// <see cref="OwnedSnapshotsPeriodicV2"/>, under which a placement-time snapshot is refreshed
/// while idle from the independent idle worker, a claim-time snapshot through the claim's
/// prepare seam, and the paper placement from a new snapshot claimed at completion --- the
/// loaded snapshot is evidence, and the completion writer stores only that new claim and the
/// terminal summary.</remarks>
public enum StrategyPaperRefreshMode
{
    /// <summary>
    /// Declared first, this is the default when a stored field is absent, which is what keeps
    /// legacy sessions on it. Reordering these members would silently change that default.
    /// </summary>
    OwnedSnapshotsAfterSubmissionV1,
    OwnedSnapshotsPeriodicV2
}
