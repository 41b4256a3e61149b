namespace DorneRa.Domain;

/// <summary>
/// Selects the pair-decision calculation without changing the workstation,
/// broker, broker protocol, execution boundary nor persistence schema.
/// </summary>
public enum FutureTrendRuleSet
{
    /// <summary>
    /// The default five-second measurement. The benchmark's newest twelve
    /// completed buckets are the reference for both instruments' contiguous
    /// thirteen-bucket windows.
    /// </summary>
    RollingStudyV1,

    /// <summary>
    /// The historic, non-overlapping 13-bar calculation.
    /// </summary>
    Legacy13BarBlocksV1
}
