using System.Text.Json;

namespace DorneRa.Domain;

/// <summary>
/// Rules for the recorded life of a replacement protection. Every failure surfaces as
/// InvalidDataException.
/// </summary>
public static class OrderProtectionProgress
{
    /// <summary>
    /// The first record of a protection is Prepared. A later one keeps its identity and plan and
    /// only moves forward; once the broker call may have happened it needs its claim time and a
    /// paper confirmation for the protected exposure.
    /// </summary>
    public static void Validate(OrderProtectionIntent? previous, OrderProtectionIntent intent)
    {
        var exposure = intent.Plan.Exposure;
        if (intent.MayHaveTransmitted
            && !(intent.TransmissionClaimedAtUtc is { } claimed && claimed != default
                && intent.PaperConfirmation is { } consent && consent.Connection == exposure.Connection
                && consent.Account == exposure.Parent.Plan.Draft.Account))
            throw new InvalidDataException("Missing protection claim or paper-session evidence.");
        if (previous is null)
        {
            if (intent.State != OrderProtectionState.Prepared)
                throw new InvalidDataException("A protection is first recorded before any broker call.");
            return;
        }
        if (JsonSerializer.Serialize(previous) == JsonSerializer.Serialize(intent)) return;
        bool allowed = (previous.State, intent.State) switch
        {
            (OrderProtectionState.Prepared, OrderProtectionState.TransmissionClaimed or OrderProtectionState.Discarded) => true,
            (OrderProtectionState.TransmissionClaimed, OrderProtectionState.SentAwaitingBroker or OrderProtectionState.Uncertain
                or OrderProtectionState.StoppedBeforeSend) => true,
            (OrderProtectionState.SentAwaitingBroker or OrderProtectionState.Uncertain, OrderProtectionState.Uncertain
                or OrderProtectionState.ObservedProtection or OrderProtectionState.TerminalBeforeProtection) => true,
            (OrderProtectionState.ObservedProtection, OrderProtectionState.TerminalBeforeProtection) => true,
            _ => false,
        };
        if (!allowed || previous.Id != intent.Id || previous.CreatedAtUtc != intent.CreatedAtUtc
            || intent.UpdatedAtUtc < previous.UpdatedAtUtc
            || JsonSerializer.Serialize(previous.Plan) != JsonSerializer.Serialize(intent.Plan))
            throw new InvalidDataException("The recorded protection changed its identity or regressed its lifecycle.");
    }
}
