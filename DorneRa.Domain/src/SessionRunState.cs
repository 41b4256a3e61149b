namespace DorneRa.Domain;

/// <summary>
/// Iifecycle state for one scheduled action in one persisted session-taskboard run. The
/// orchestrator writes the final value once per run/action and never retries a broker-facing
/// action after termination of the application process or an uncertain broker call.
/// </summary>
public enum SessionRunState
{
    /// <summary>The in-memory runner reached the action and is deciding what to do.</summary>
    Running,
    /// <summary>The action completed successfully.</summary>
    Completed,
    /// <summary>Configuration, a gated safety authority or action execution failed.</summary>
    Failed,
    /// <summary>An idempotency gate or already-connected state proved that work was unnecessary.</summary>
    Skipped,
    /// <summary>A new pass found a durable Running row from a prior process lifetime and classified it without re-execution.</summary>
    Interrupted
}
