/*
 * Flattens a trading ledger snapshot's four kinds of order-management records (cancellations,
 * amendments, liquidations and protections) into one uniformly shaped, newest-first status list.
 * Each record's state enum becomes four things: a lifecycle name, a fixed explanatory sentence, a
 * flag saying whether the request may have reached the broker, and a flag saying whether a broker
 * outcome has been observed. The four confirmation-text methods are public and usable on their
 * own. The transmission and symbol helpers serve only the projection.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;

/// <summary>
/// One display row per ledger record. Action is one of four fixed labels. Lifecycle is the state
/// enum's name from ToString, and Subject is the instrument text chosen by Display.
/// </summary>
public sealed record TradingManagementStatus(string Action, string Id, string Subject, string Lifecycle, string Confirmation, bool MayHaveTransmitted, bool BrokerOutcomeConfirmed, DateTimeOffset UpdatedAtUtc, string Message);

public static class TradingManagementProjection
{
    /// <summary>
    /// Each record kind reaches its instrument by a different path. Cancellations and amendments go
    /// through the target order, liquidations through the parent draft, and protections through the
    /// exposure's parent draft. BrokerOutcomeConfirmed is true only for the listed observed or
    /// terminal states, so Uncertain and SentAwaitingBroker stay false. Sorting is by UpdatedAtUtc
    /// descending, then Action, then Id, both ordinal. For example, an Amendment and a Cancellation
    /// with equal timestamps list Amendment first. An empty ledger yields an empty list.
    /// </summary>
    public static IReadOnlyList<TradingManagementStatus> Project(TradingLedgerSnapshot ledger) => [.. ledger.Cancellations.Select(item => new TradingManagementStatus("Cancellation", item.Id, Display(item.Plan.Target.Order.Instrument), item.State.ToString(), CancellationConfirmation(item.State), MayHaveTransmitted(item.State), item.State is OrderCancellationState.ConfirmedCancelled or OrderCancellationState.FilledBeforeCancellation, item.UpdatedAtUtc, item.Message)).Concat(ledger.Amendments.Select(item => new TradingManagementStatus("Amendment", item.Id, Display(item.Plan.Target.Order.Instrument), item.State.ToString(), AmendmentConfirmation(item.State), MayHaveTransmitted(item.State), item.State is OrderAmendmentState.ObservedRequestedParameters or OrderAmendmentState.TerminalBeforeConfirmation or OrderAmendmentState.ObservedRebalancedQuantity, item.UpdatedAtUtc, item.Message))).Concat(ledger.Liquidations.Select(item => new TradingManagementStatus("Liquidation", item.Id, Display(item.Plan.Parent.Plan.Draft.Instrument), item.State.ToString(), LiquidationConfirmation(item.State), MayHaveTransmitted(item.State), item.State is OrderLiquidationState.Filled or OrderLiquidationState.TerminalPartialOrUnfilled, item.UpdatedAtUtc, item.Message))).Concat(ledger.Protections.Select(item => new TradingManagementStatus("Protection", item.Id, Display(item.Plan.Exposure.Parent.Plan.Draft.Instrument), item.State.ToString(), ProtectionConfirmation(item.State), MayHaveTransmitted(item.State), item.State is OrderProtectionState.ObservedProtection or OrderProtectionState.TerminalBeforeProtection, item.UpdatedAtUtc, item.Message))).OrderByDescending(item => item.UpdatedAtUtc).ThenBy(item => item.Action, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray()];

    /// <summary>
    /// Each named state maps to a fixed sentence. Any other value, such as an integer cast to the
    /// enum, falls to the default arm and asks for a refresh and review rather than throwing.
    /// </summary>
    public static string CancellationConfirmation(OrderCancellationState state) => state switch { OrderCancellationState.Prepared => "Prepared only; no broker call and no cancellation confirmed.", OrderCancellationState.TransmissionClaimed => "Transmission claimed durably; broker outcome not confirmed.", OrderCancellationState.SentAwaitingBroker => "Native cancellation returned; refresh orders before calling it confirmed.", OrderCancellationState.Uncertain => "Transport outcome uncertain; reconcile before any further action; never resend automatically.", OrderCancellationState.ConfirmedCancelled => "Broker cancellation outcome observed in a fresh snapshot.", OrderCancellationState.FilledBeforeCancellation => "Broker fill outcome observed before cancellation; reconcile the remaining exposure.", OrderCancellationState.Discarded => "Discarded before send; no broker cancellation was requested.", OrderCancellationState.StoppedBeforeSend => "Stopped before send; no broker cancellation was requested.", _ => "Unknown cancellation lifecycle; refresh and review." };
    /// <summary>
    /// Same pattern for amendments. The ObservedRequestedParameters text states explicitly that a
    /// matched amendment is not a fill.
    /// </summary>
    public static string AmendmentConfirmation(OrderAmendmentState state) => state switch { OrderAmendmentState.Prepared => "Prepared only; no broker call and no amendment confirmed.", OrderAmendmentState.TransmissionClaimed => "Transmission claimed durably; requested parameters are not confirmed.", OrderAmendmentState.SentAwaitingBroker => "Native amendment returned; refresh orders before calling it confirmed.", OrderAmendmentState.Uncertain => "Transport outcome uncertain; reconcile before any further action; never resend automatically.", OrderAmendmentState.ObservedRequestedParameters => "Requested native parameters observed in a fresh snapshot; this is not a fill.", OrderAmendmentState.ObservedRebalancedQuantity => "Requested exit quantity observed in a fresh snapshot; review remaining exposure.", OrderAmendmentState.TerminalBeforeConfirmation => "Target became terminal before requested parameters were confirmed; amendment outcome was not accepted.", OrderAmendmentState.Discarded => "Discarded before send; no broker amendment was requested.", OrderAmendmentState.StoppedBeforeSend => "Stopped before send; no broker amendment was requested.", _ => "Unknown amendment lifecycle; refresh and review." };
    /// <summary>
    /// Filled and TerminalPartialOrUnfilled both count as confirmed outcomes in Project. Even so,
    /// the Filled text still asks for a fresh portfolio check that the position is flat.
    /// </summary>
    public static string LiquidationConfirmation(OrderLiquidationState state) => state switch { OrderLiquidationState.Prepared => "Prepared only; no broker call and no exit confirmed.", OrderLiquidationState.TransmissionClaimed => "Transmission claimed durably; execution is not confirmed.", OrderLiquidationState.SentAwaitingBroker => "Native market exit returned; execution is not confirmed; refresh orders and portfolio before calling it executed.", OrderLiquidationState.Uncertain => "Transport outcome uncertain; reconcile orders and portfolio; never resend automatically.", OrderLiquidationState.Filled => "Full requested market exit observed; verify the portfolio is flat in a fresh snapshot.", OrderLiquidationState.TerminalPartialOrUnfilled => "Terminal market exit observed, but residual exposure remains or the fill was partial.", OrderLiquidationState.Discarded => "Discarded before send; no broker exit was requested.", OrderLiquidationState.StoppedBeforeSend => "Stopped before send; no broker exit was requested.", _ => "Unknown liquidation lifecycle; refresh and review." };
    /// <summary>
    /// TerminalBeforeProtection counts as a confirmed outcome in Project, yet its text warns that
    /// exposure may be left unprotected.
    /// </summary>
    public static string ProtectionConfirmation(OrderProtectionState state) => state switch { OrderProtectionState.Prepared => "Prepared only; no broker call and no protection confirmed.", OrderProtectionState.TransmissionClaimed => "Transmission claimed durably; protection is not confirmed.", OrderProtectionState.SentAwaitingBroker => "Native protection returned; refresh orders before calling it observed.", OrderProtectionState.Uncertain => "Transport outcome uncertain; reconcile before any further action; never resend automatically.", OrderProtectionState.ObservedProtection => "Protection observed in a fresh snapshot; price and execution are not guaranteed.", OrderProtectionState.TerminalBeforeProtection => "Prior order became terminal before replacement protection was observed; exposure may be unprotected.", OrderProtectionState.Discarded => "Discarded before send; no broker protection was requested.", OrderProtectionState.StoppedBeforeSend => "Stopped before send; no broker protection was requested.", _ => "Unknown protection lifecycle; refresh and review." };
    /// <summary>
    /// Only Prepared, Discarded and StoppedBeforeSend are treated as certainly unsent. Every other
    /// state returns true, including TransmissionClaimed, Uncertain and unknown enum values, so any
    /// doubt reports a possible transmission. The three overloads below apply the same rule to
    /// their own enums.
    /// </summary>
    private static bool MayHaveTransmitted(OrderCancellationState state) => state is not (OrderCancellationState.Prepared or OrderCancellationState.Discarded or OrderCancellationState.StoppedBeforeSend);
    private static bool MayHaveTransmitted(OrderAmendmentState state) => state is not (OrderAmendmentState.Prepared or OrderAmendmentState.Discarded or OrderAmendmentState.StoppedBeforeSend);
    private static bool MayHaveTransmitted(OrderLiquidationState state) => state is not (OrderLiquidationState.Prepared or OrderLiquidationState.Discarded or OrderLiquidationState.StoppedBeforeSend);
    private static bool MayHaveTransmitted(OrderProtectionState state) => state is not (OrderProtectionState.Prepared or OrderProtectionState.Discarded or OrderProtectionState.StoppedBeforeSend);
    /// <summary>
    /// Picks the first usable label. DisplaySymbol is used unless it is null or whitespace, then
    /// Symbol under the same test. StableKey is returned without any check. For example, a
    /// DisplaySymbol of " " with Symbol "ABC" gives "ABC".
    /// </summary>
    private static string Display(ResolvedInstrument instrument) => !string.IsNullOrWhiteSpace(instrument.DisplaySymbol) ? instrument.DisplaySymbol : !string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Symbol : instrument.StableKey;
}
