namespace DorneRa.Domain;

/// <summary>
/// Names the lifecycle of one exact observation's opt-in paper session. Terminal means the
/// session can no longer attempt the next unchanged eligible evaluation.
/// </summary>
public enum StrategyPaperState
{
    /// <summary>
    /// Active is the only state that can still attempt an evaluation.
    /// </summary>
    Active,
    Completed,
    Stopped,
    Faulted
}
