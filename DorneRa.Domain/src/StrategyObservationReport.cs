namespace DorneRa.Domain;

/// <summary>An observation session and the frames of it that carry a strategy decision.</summary>
public sealed record StrategyObservationReport(
    StrategyObservationHeader Header,
    IReadOnlyList<StrategyObservationFrame> Decisions);

/// <summary>Where a running observation stands, and the last decision it made with its frame.</summary>
public sealed record StrategyObservationSnapshot
{
    public StrategyObservationState State { get; init; }
    public StrategyObservationDecision? LastDecision { get; init; }
    public long LastDecisionFrameIndex { get; init; }
}
