/*
 * Tracks a workspace configuration revision and whether a rollover is running, so a save can
 * confirm its revision is still current.
 */
namespace DorneRa.Application.Abstractions;

public sealed record WorkspaceRolloverState(long Revision, bool IsRunning)
{
    public static WorkspaceRolloverState Initial { get; } = new(0, false);

    /// <summary>
    /// Throws while a rollover runs or when the caller holds a stale revision, such as 3 while
    /// Revision is 4.
    /// </summary>
    public void RequireRevision(long revision)
    {
        if (IsRunning || Revision != revision)
            throw new InvalidOperationException(
                "The workspace configuration changed. Refresh the workspace before saving this change.");
    }
}
