namespace DorneRa.Domain;

/// <summary>One account value as the broker reported it, keyed by key and currency.</summary>
public sealed record AccountValue
{
    public string Key { get; init; } = "";
    public string Currency { get; init; } = "";
    public string RawValue { get; init; } = "";
    public decimal? Number { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }
}

/// <summary>One position of the selected account. A zero quantity closes it.</summary>
public sealed record AccountPosition
{
    public ResolvedInstrument Instrument { get; init; } = new();
    public decimal Quantity { get; init; }
    public decimal? AverageCost { get; init; }
    public decimal? MarketPrice { get; init; }
    public decimal? MarketValue { get; init; }
    public decimal? UnrealizedPnl { get; init; }
    public decimal? RealizedPnl { get; init; }
}

/// <summary>Broker P&amp;L for the account (ConId null) or for one position.</summary>
public sealed record BrokerPnl
{
    public int? ConId { get; init; }
    public BrokerPnlState State { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public decimal? Daily { get; init; }
    public decimal? Unrealized { get; init; }
    public decimal? Realized { get; init; }
    public decimal? Quantity { get; init; }
    /// <summary>The position's market value reported with a per-position P&amp;L (null for the account).</summary>
    public decimal? Value { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// One journaled portfolio event for an account and capture generation; the kind tells which
/// payload is set.
/// </summary>
public sealed record PortfolioEvent
{
    public string Id { get; init; } = "";
    public PortfolioEventKind Kind { get; init; }
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Generation { get; init; } = "";
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public string Message { get; init; } = "";
    public AccountValue? Value { get; init; }
    public AccountPosition? Position { get; init; }
    public BrokerPnl? Pnl { get; init; }
    public RecordingCaptureEvent? Capture { get; init; }
}

/// <summary>A portfolio event with the journal sequence it was stored under.</summary>
public sealed record PortfolioJournalEntry(long Sequence, PortfolioEvent Event);

/// <summary>
/// The account view built from one capture generation: values, positions and P&amp;L, and whether
/// the broker's end markers have arrived.
/// </summary>
public sealed record PortfolioSnapshot
{
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Generation { get; init; } = "";
    public PortfolioState State { get; init; }
    public string Message { get; init; } = "";
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public DateTimeOffset? LastReceivedAtUtc { get; init; }
    public DateTimeOffset? PositionsCompletedAtUtc { get; init; }
    public bool AccountReady { get; init; }
    public bool ValuesComplete { get; init; }
    public bool PositionsComplete { get; init; }
    public IReadOnlyList<AccountValue> Values { get; init; } = [];
    public IReadOnlyList<AccountPosition> Positions { get; init; } = [];
    public BrokerPnl? AccountPnl { get; init; }
    public IReadOnlyList<BrokerPnl> PositionPnls { get; init; } = [];
    public IReadOnlyDictionary<int, DateTimeOffset> FlatPositionObservedAtUtcByConId { get; init; } = new Dictionary<int, DateTimeOffset>();
}
