namespace DorneRa.Domain;

/// <summary>
/// Snapshot of a precision subscription's confirmation state.
/// </summary>
public sealed record PrecisionSubscriptionSnapshot(
    string InstrumentKey,
    bool IsConfirmed);
