namespace DorneRa.Domain;

/// <summary>
/// Selects a numeric proxy indicator exposed by a configured dashboard block.
/// </summary>
public enum DashboardIndicatorMetricKind
{
    /// <summary>
    /// FeedHealth is declared last, so appending here keeps the existing ordinals unchanged.
    /// </summary>
    RelativeStrengthDelta,
    RelativeStrengthVelocity,
    RelativeStrengthHighLow,
    StrongestRelativeStrength,
    WeakestRelativeStrength,
    FeedHealth
}
