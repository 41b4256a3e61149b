/*
 * Holds the data for amending one broker order. A plan records the observed target order, its
 * bracket and other orders, the account position, a protection assessment, the requested change
 * and the expected native fingerprints. An intent wraps one plan with an identifier, a state,
 * timestamps, optional paper-session consent and a message. Both are records whose members are set
 * only at construction or initialization, so recording a new state means creating another record.
 * Whether an intent counts as pending depends on its state alone.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record OrderAmendmentPlan(string ParentIntentId,
                                        BrokerConnectionIdentity Connection,
                                        string TradingGeneration,
                                        ObservedOrder Target,
                                        decimal AccountPosition,
                                        BracketProtectionAssessment Protection,
                                        bool LinkedOrderRiskAcknowledged,
                                        DateTimeOffset ReviewedAtUtc,
                                        OrderAmendmentChange Change,
                                        IReadOnlyList<ObservedOrder> Bracket,
                                        decimal NominalStopRisk,
                                        string ExpectedNativeFingerprint)
{
    public OrderProtectionIntent? ReplacementStop { get; init; }

    /// <summary>
    /// Omitted from serialized JSON while null, so a plan without this fingerprint carries no such
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedNativeQuantityIndependentFingerprint { get; init; }

    public int ReplacementRevision { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a plan built without setting it reads as having no other
    /// orders.
    /// </summary>
    public IReadOnlyList<ObservedOrder> OtherOrders { get; init; } = Array.Empty<ObservedOrder>();
}

public sealed record OrderAmendmentIntent
{
    public string Id { get; init; } = "";
    public OrderAmendmentPlan Plan { get; init; }
    public OrderAmendmentState State { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? TransmissionClaimedAtUtc { get; init; }
    public PaperSessionConsent? PaperConfirmation { get; init; }
    public string Message { get; init; } = "";

    /// <summary>
    /// Counts Prepared as pending along with the claimed and sent states, so an amendment that a
    /// check blocked still reads as open; any state not listed, including one added later,
    /// reads as not pending.
    /// </summary>
    public bool IsPending => State is OrderAmendmentState.Prepared
        or OrderAmendmentState.TransmissionClaimed
        or OrderAmendmentState.SentAwaitingBroker;
}
