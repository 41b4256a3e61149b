namespace DorneRa.Domain;

/// <summary>
/// The record that ends an observation journal: the final state (Completed, Stopped or Faulted),
/// when it ended and why.
/// </summary>
public sealed record StrategyObservationTerminal(
    StrategyObservationState State,
    DateTimeOffset EndedAtUtc,
    string Reason);
