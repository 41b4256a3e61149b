namespace DorneRa.Domain;

/// <summary>
/// Identifies the domain that produced a retained operator event.
/// </summary>
public enum DeskEventCategory
{
    /// <summary>Operator-initiated desk or configuration operation.</summary>
    User,
    /// <summary>Broker feed and market-data lifecycle event.</summary>
    Market,
    /// <summary>Broker connection and account-session reconstruction event.</summary>
    Session,
    /// <summary>Trading ledger, order and execution reconstruction event.</summary>
    Trading,
}
