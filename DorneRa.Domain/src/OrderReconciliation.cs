using System.Text.Json;

namespace DorneRa.Domain;

/// <summary>
/// Rules for the recorded life of a bracket intent: what one record must carry, and which state
/// may follow which. Every failure surfaces as InvalidDataException.
/// </summary>
public static class OrderReconciliation
{
    public static void ValidateEvent(TradingEvent item)
    {
        var intent = item.Intent;
        var plan = intent?.Plan;
        // The id is the broker order reference of all three legs, so it is bounded like one.
        if (item.Kind != TradingEventKind.OrderIntentChanged || intent is null || plan?.Connection is null
            || string.IsNullOrWhiteSpace(intent.Id) || intent.Id.Length > 45 || !Enum.IsDefined(intent.State)
            || intent.CreatedAtUtc == default || intent.UpdatedAtUtc < intent.CreatedAtUtc
            || string.IsNullOrWhiteSpace(plan.Draft.Account) || plan.Draft.Instrument is null
            || plan.Reservation is not { Count: 3, FirstOrderId: >= 0 } || plan.Reservation.ClientId != plan.Connection.ClientId
            || intent.Policy is null || (intent.Reconciliation is not null) != (intent.State == OrderIntentState.Reconciled)
            || intent.Reconciliation is { } method && !Enum.IsDefined(method))
            throw new InvalidDataException("Invalid recorded order intent identity, plan or reconciliation.");
        // Past Prepared, and unless Discarded, an intent was claimed under a paper confirmation for
        // its own connection and account.
        if (intent.State is not (OrderIntentState.Prepared or OrderIntentState.Discarded)
            && !(intent.TransmissionClaimedAtUtc is { } claimed && claimed != default
                && intent.PaperConfirmation is { } consent && consent.Connection == plan.Connection
                && consent.Account == plan.Draft.Account && consent.ConfirmedAtUtc != default))
            throw new InvalidDataException("Missing order intent claim or paper-session evidence.");
    }

    /// <summary>
    /// A later record keeps the identity, plan and policy, never goes back in time, and only
    /// moves forward: Prepared to claimed or discarded, claimed to sent, uncertain, stopped or
    /// reconciled, sent or uncertain to reconciled. Reconciled, Discarded and StoppedBeforeSend
    /// are final; a byte-identical record is a replay. Prepared may also be followed directly by
    /// StoppedBeforeSend, when the claim itself could not be journaled.
    /// </summary>
    public static void ValidatePrevious(OrderIntent previous, OrderIntent intent)
    {
        if (JsonSerializer.Serialize(previous) == JsonSerializer.Serialize(intent)) return;
        bool allowed = (previous.State, intent.State) switch
        {
            (OrderIntentState.Prepared, OrderIntentState.TransmissionClaimed or OrderIntentState.Discarded
                or OrderIntentState.StoppedBeforeSend) => true,
            (OrderIntentState.TransmissionClaimed, OrderIntentState.SentAwaitingBroker or OrderIntentState.Uncertain
                or OrderIntentState.StoppedBeforeSend or OrderIntentState.Reconciled) => true,
            (OrderIntentState.SentAwaitingBroker, OrderIntentState.Uncertain or OrderIntentState.Reconciled) => true,
            (OrderIntentState.Uncertain, OrderIntentState.Reconciled) => true,
            _ => false,
        };
        if (!allowed || previous.Id != intent.Id || previous.CreatedAtUtc != intent.CreatedAtUtc
            || intent.UpdatedAtUtc < previous.UpdatedAtUtc
            || JsonSerializer.Serialize(previous.Plan) != JsonSerializer.Serialize(intent.Plan)
            || JsonSerializer.Serialize(previous.Policy) != JsonSerializer.Serialize(intent.Policy)
            || previous.TransmissionClaimedAtUtc is not null && previous.TransmissionClaimedAtUtc != intent.TransmissionClaimedAtUtc)
            throw new InvalidDataException("The recorded order intent changed its identity or regressed its lifecycle.");
    }
}
