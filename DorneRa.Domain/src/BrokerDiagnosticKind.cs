namespace DorneRa.Domain;

/// <summary>
/// Classifies a broker diagnostic by the workstation subsystem that emitted it.
/// </summary>
/// <remarks>
/// The taxonomy mirrors native TWS error ranges and connection lifecycle stages
/// without using integer literals in collectors. Bank, Trading Level II, scanner,
/// exchange-rule and information-server diagnostics remain generic session or
/// request events unless a future specific recovery path requires a dedicated
/// enumerator.
/// </remarks>
public enum BrokerDiagnosticKind
{
    /// <summary>Socket startup, certificate validation, negotiation and TWS error 504.</summary>
    Session,
    /// <summary>Correlated request or order-control error without a more specific family.</summary>
    Request,
    /// <summary>Market, account, PnL, tick-by-tick or other streaming subscription failure.</summary>
    Subscription,
    /// <summary>Client-side or broker data decode failure, including native error 528.</summary>
    Decode,
    /// <summary>Market-data entitlement, bar, tick or depth availability condition.</summary>
    MarketData,
    /// <summary>Durable diagnostic or capture persistence failure.</summary>
    Persistence,
    /// <summary>Bounded market-capture queue saturation or worker fault.</summary>
    Capture,
    /// <summary>Bulletin, dow-jones/reuters/ftmi News announcement or information-service condition.</summary>
    News,
}
