namespace DorneRa.Domain;

/// <summary>
/// UI-facing lifecycle of broker account and positions data.
/// </summary>
public enum PortfolioState
{
    /// <summary>
    /// Historical marks data loaded from a recording rather than from a live account.
    /// </summary>
    Empty,
    Loading,
    Ready,
    Unavailable,
    Faulted,
    Historical,
    /// <summary>The last received data may be outdated; only a new start brings it back.</summary>
    Stale,
    /// <summary>Built from local records before any broker snapshot confirms it.</summary>
    Unverified
}
