namespace DorneRa.Commercial;

/// <summary>
/// Defines one Market Sync phase/activity.
/// </summary>
/// <param name="Phase">The typed Market Sync phase.</param>
/// <param name="File">Optional raw source file or display target.</param>
/// <param name="ConfirmedSequence">Optional confirmed local import sequence that supplied the snapshot.</param>
/// <param name="PriorityFile">Optional selected priority file confirmed by the active snapshot.</param>
public sealed record MarketSyncActivity(
    MarketSyncPhase Phase,
    string? File = null,
    long? ConfirmedSequence = null,
    string? PriorityFile = null);
