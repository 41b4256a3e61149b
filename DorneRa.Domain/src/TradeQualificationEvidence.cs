namespace DorneRa.Domain;

/// <summary>
/// Independently verified public TRACE qualification evidence for a MKT order.
/// </summary>
public sealed record TradeQualificationEvidence
{
    /// <summary>Evidence schema version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Verification provider name.</summary>
    public string Provider { get; init; } = "";

    /// <summary>Provider trade identifier.</summary>
    public string ProviderTradeId { get; init; } = "";

    /// <summary>Verification source URL.</summary>
    public string SourceUrl { get; init; } = "";

    /// <summary>SHA-256 of the source record.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Raw source record.</summary>
    public string RawRecord { get; init; } = "";

    /// <summary>TRACE source flags.</summary>
    public string[] Flags { get; init; } = [];

    /// <summary>Trade venue.</summary>
    public string Venue { get; init; } = "";

    /// <summary>Trade publisher.</summary>
    public string Publisher { get; init; } = "";

    /// <summary>Trade system.</summary>
    public string TradingSystem { get; init; } = "";

    /// <summary>Price reported by TRACE.</summary>
    public decimal? ReportedPrice { get; init; }

    /// <summary>Broker price rounding increment, when known.</summary>
    public decimal? BrokerPriceRoundingIncrement { get; init; }

    /// <summary>TRACE execution timestamp.</summary>
    public DateTimeOffset? ExecutionTimestampUtc { get; init; }

    /// <summary>TRACE publication timestamp.</summary>
    public DateTimeOffset? PublicationTimestampUtc { get; init; }

    /// <summary>Evidence verification timestamp.</summary>
    public DateTimeOffset VerifiedAtUtc { get; init; }
}
