namespace DorneRa.Domain;

/// <summary>
/// Identifies the broker stream that produced the displayed Last component. This dimension is
/// deliberately kept separate from readiness and freshness: a stale live trade is unavailable,
/// while delayed trades are usable but must remain visibly delayed.
/// </summary>
public enum QuoteLastSource
{
    /// <summary>
    /// Unknown is the default; Synthetic is separate from the broker's live and delayed streams.
    /// </summary>
    Unknown,
    IbLast,
    IbDelayedLast,
    Synthetic
}
