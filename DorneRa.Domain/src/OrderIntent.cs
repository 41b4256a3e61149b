namespace DorneRa.Domain;

/// <summary>A block of consecutive order ids reserved on one client connection.</summary>
public sealed record OrderIdReservation
{
    public int FirstOrderId { get; init; }
    public int Count { get; init; }
    public int ClientId { get; init; }
}

/// <summary>A bracket draft bound to the connection and the order ids it will be sent with.</summary>
public sealed record PreparedBracket
{
    public BracketDraft Draft { get; init; } = new();
    public BrokerConnectionIdentity Connection { get; init; } = null!;
    public OrderIdReservation Reservation { get; init; } = new();
    /// <summary>
    /// The order reference all three legs carry: the id of the OrderIntent that holds this plan.
    /// </summary>
    public string Reference { get; init; } = "";
}

/// <summary>
/// The parent intent of an entry bracket: what was prepared, under which risk policy, and how far
/// its transmission went.
/// </summary>
public sealed record OrderIntent
{
    public string Id { get; init; } = "";
    public PreparedBracket Plan { get; init; } = new();
    public OrderIntentState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TransmissionClaimedAtUtc { get; init; }
    public PaperSessionConsent? PaperConfirmation { get; init; }
    public TradingRiskPolicy Policy { get; init; } = new();
    public StrategyOrderSource? StrategySource { get; init; }
    public OrderReconciliationMethod? Reconciliation { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>A protective stop placed for an exposure left without its own stop.</summary>
public sealed record OrderProtectionIntent
{
    public string Id { get; init; } = "";
    public OrderProtectionPlan Plan { get; init; } = null!;
    public OrderProtectionState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TransmissionClaimedAtUtc { get; init; }
    public PaperSessionConsent? PaperConfirmation { get; init; }
    public string Message { get; init; } = "";
    public bool IsPending => State is OrderProtectionState.Prepared or OrderProtectionState.TransmissionClaimed or
        OrderProtectionState.SentAwaitingBroker or OrderProtectionState.Uncertain;
    /// <summary>Any state other than Prepared, Discarded or StoppedBeforeSend may have transmitted.</summary>
    public bool MayHaveTransmitted => State is not (OrderProtectionState.Prepared or OrderProtectionState.Discarded or OrderProtectionState.StoppedBeforeSend);
}

/// <summary>
/// Record equality compares the embedded records by value and lists by reference.
/// </summary>
public sealed record OrderCancellationPlan(
    string ParentIntentId,
    BrokerConnectionIdentity Connection,
    string TradingGeneration,
    ObservedOrder Target,
    decimal AccountPosition,
    BracketProtectionAssessment Protection,
    bool LinkedOrderRiskAcknowledged,
    DateTimeOffset ReviewedAtUtc)
{
    public OrderProtectionIntent? ReplacementStop { get; init; }
}
