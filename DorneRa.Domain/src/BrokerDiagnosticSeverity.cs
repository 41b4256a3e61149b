namespace DorneRa.Domain;

/// <summary>
/// Communicates the native TWS severity of a broker diagnostic.
/// </summary>
/// <remarks>
/// The service maps native levels 1 through 3 directly. Native level 4 is widened
/// to notice because DorneRa reserves error severity for faults that require operator
/// action or invalidate a workstation operation.
/// </remarks>
public enum BrokerDiagnosticSeverity
{
    /// <summary>Verbose decoder or parser information.</summary>
    Trace,
    /// <summary>Routine broker information such as a replayed event.</summary>
    Info,
    /// <summary>Degraded data or entitlement condition.</summary>
    Warning,
    /// <summary>Failed connection, request or persistence operation.</summary>
    Error,
    /// <summary>Native "system message" notice, such as an API-client update.</summary>
    Notice,
}
