namespace DorneRa.Domain;

/// <summary>
/// Describes the operational severity of a retained operator event.
/// </summary>
/// <remarks>
/// This enum is intentionally produce-and-store only: the value records what
/// happened rather than an obligation.
/// </remarks>
public enum DeskEventLevel
{
    /// <summary>Informational event.</summary>
    Information,
    /// <summary>Recoverable warning or degraded operation.</summary>
    Warning,
    /// <summary>Failed operation.</summary>
    Error,
}
