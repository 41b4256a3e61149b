/*
 * Runs one scheduled close as a bounded loop of refresh, review and act steps, and journals each
 * phase. Each step refreshes the account, asks `OrderCommandService` to review the close target,
 * and then does one of three things: records `Closed`, runs one exact cancellation, or runs one
 * market liquidation. A cancellation or liquidation is prepared, recorded, sent, polled until the
 * broker shows it terminal, reconciled, and recorded again. `Record` turns every phase into a
 * `ScheduledCloseChanged` trading event appended to the journal, and `WaitForTerminal` does the
 * polling through the same refresh delegate.
 */
using DorneRa.Application;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Bounded, catch-up-safe execution of the user's exact signed liquidation task.</summary>
public sealed class ScheduledCloseService(
    OrderCommandService commands,
    ITradingStore journal,
    Func<string, CancellationToken, Task> refresh,
    TimeProvider? clock = null)
{
    private OrderCommandService _commands = commands;

    private ITradingStore _journal = journal;

    private Func<string, CancellationToken, Task> _refresh = refresh;

    /// <summary>
    /// Without an injected clock the system clock is used; the same provider drives the polling
    /// delays and every journal timestamp, so a test clock controls both.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Records an observed occurrence without contacting IB. Completed occurrences and tasks that
    /// are not scheduled closes are ignored.
    /// </summary>
    public Task ObserveOccurrenceAsync(SessionTaskDefinition definition, SessionOccurrence occurrence, CancellationToken token = default)
    {
        // Only `CloseBracket` tasks are journaled here, and a completed occurrence returns without
        // appending any event.
        if (definition.Action != SessionTaskAction.CloseBracket || occurrence.State == SessionRunState.Completed)
            return Task.CompletedTask;
        // Records the `Occurrence` phase with no command id or evidence; no broker command is
        // prepared or sent.
        return Record(definition, occurrence, ScheduledClosePhase.Occurrence, occurrence.Message, null, null, token);
    }

    /// <summary>
    /// Executes one explicit scheduled close in a bounded number of steps. Exact owned orders are
    /// cancelled before one market exit is sent; every broker mutation waits for a fresh terminal
    /// confirmation and is never resent.
    /// </summary>
    public async Task ExecuteAsync(SessionTaskDefinition definition, SessionOccurrence occurrence, CancellationToken token = default)
    {
        ScheduledCloseContract.ValidateTarget(definition);
        // The occurrence must already be running and belong to this task definition, otherwise
        // nothing is refreshed or sent.
        if (occurrence.State != SessionRunState.Running || occurrence.TaskId != definition.Id)
            throw new InvalidOperationException("A claimed running occurrence is required.");
        ScheduledCloseTarget target = definition.CloseTarget!;
        // Each pass handles at most one broker command. For example, cancelling two protection
        // orders, sending one exit, and then confirming flat uses four of the six passes; if work
        // remains after six, the method throws below.
        for (int step = 0; step < 6; step++)
        {
            token.ThrowIfCancellationRequested();
            // Refreshing before every review means each decision rests on account state observed
            // after the previous command's reconciliation.
            await _refresh(target.Account, token);
            var review = await _commands.ReviewScheduledCloseAsync(target, token);
            // `Closed` needs both conditions together: a flat position with any owned order still
            // non-terminal does not finish the task.
            if (review.Evidence.OpenQuantity == 0m
                && review.Evidence.Orders.All(OrderLiquidationContract.Terminal))
            {
                await Record(definition, occurrence, ScheduledClosePhase.Closed,
                    "All owned orders are terminal and the fresh account position is flat.", null, review.Evidence, token);
                return;
            }
            // Cancellations are chosen before any exit, so a market exit is only prepared on a
            // pass where the review asks for no cancellation.
            if (review.CancelLegOffset.HasValue || review.CancelProtectionId is not null)
            {
                // A protection id selects the protection path. `GetValueOrDefault` treats a
                // missing leg offset as 0, so that flag is true only for offset 1; otherwise the
                // leg offset of the parent intent is cancelled.
                OrderCancellationIntent cancellation = review.CancelProtectionId is not null
                    ? await _commands.PrepareProtectionCancellationAsync(review.CancelProtectionId, true, token,
                        review.CancelLegOffset.GetValueOrDefault() == 1)
                    : await _commands.PrepareCancellationAsync(target.ParentIntentId, review.CancelLegOffset!.Value, true, token);
                // The prepared command id is journaled before sending, so a failed send or wait
                // still leaves that command traceable.
                await Record(definition, occurrence, ScheduledClosePhase.CancellationPrepared,
                    "Prepared exact order cancellation; later steps wait for fresh broker confirmation.",
                    cancellation.Id, review.Evidence, token);
                await _commands.SendScheduledCancellationAsync(cancellation.Id, target, token);
                // The wait matches the planned target's exact order reference, order id and client
                // id.
                await WaitForTerminal(target.Account, cancellation.Plan.Target.Order.OrderReference,
                    cancellation.Plan.Target.Order.OrderId, cancellation.Plan.Target.Order.ClientId, token);
                var reconciled = await _commands.ReconcileCancellationAsync(cancellation.Id, token);
                // The reconciled result is recorded without evidence; the next pass re-reviews
                // from a fresh refresh.
                await Record(definition, occurrence, ScheduledClosePhase.CancellationObserved, reconciled.Message,
                    reconciled.Id, null, token);
            }
            else
            {
                // The exit quantity is the open quantity from this pass's review, not from any
                // earlier pass.
                OrderLiquidationIntent liquidation = await _commands.PrepareLiquidationAsync(target.ParentIntentId,
                    review.Evidence.OpenQuantity, true, token);
                await Record(definition, occurrence, ScheduledClosePhase.LiquidationPrepared,
                    "Prepared one market exit for the freshly reconciled residual quantity.",
                    liquidation.Id, review.Evidence, token);
                await _commands.SendLiquidationAsync(liquidation.Id, token);
                // The liquidation order is located by its intent id as order reference, the first
                // reserved order id and the connection's client id.
                await WaitForTerminal(target.Account, liquidation.Id, liquidation.Plan.Reservation.FirstOrderId,
                    liquidation.Plan.Connection.ClientId, token);
                var result = await _commands.ReconcileLiquidationAsync(liquidation.Id, token);
                await Record(definition, occurrence, ScheduledClosePhase.LiquidationObserved, result.Message,
                    result.Id, null, token);
                // A terminal exit that leaves exposure stops the close instead of looping to send
                // another exit.
                if (result.RemainingExposure != 0m)
                    throw new InvalidOperationException("Scheduled market exit is terminal with residual exposure. Review it in Order desk; no additional exit was sent.");
            }
        }
        throw new InvalidOperationException("Scheduled close exceeded its bounded number of steps. Review orders and position.");
    }

    private async Task WaitForTerminal(string account, string reference, int orderId, int clientId, CancellationToken token)
    {
        // Twelve attempts two seconds apart give the broker at least 24 seconds to confirm.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), _clock, token);
            await _refresh(account, token);
            // Only orders seen in the current snapshot count, matched on account, reference, order
            // id and client id together.
            var current = _commands.GetContext().Ledger.Orders.Where(order =>
                order.ObservedInCurrentSnapshot && order.Order.Account == account
                && order.Order.OrderReference == reference && order.Order.OrderId == orderId && order.Order.ClientId == clientId).ToArray();
            // Zero matches or duplicate matches keep polling; only a single terminal match
            // returns.
            if (current.Length == 1 && OrderLiquidationContract.Terminal(current[0]))
                return;
        }
        throw new InvalidOperationException(
            "The exact order has no terminal broker confirmation after bounded refresh attempts. Reconcile the pending command in Order desk; it was not resent.");
    }

    private Task Record(SessionTaskDefinition definition, SessionOccurrence occurrence,
        ScheduledClosePhase phase, string message, string? commandId, ScheduledCloseEvidence? evidence, CancellationToken token)
    {
        // One timestamp serves the completed occurrence, the progress record and the event's
        // receipt time.
        DateTimeOffset now = _clock.GetUtcNow();
        if (phase == ScheduledClosePhase.Closed)
            occurrence = occurrence with { State = SessionRunState.Completed, UpdatedUtc = now, Message = message };
        var progress = new ScheduledCloseProgress(definition, occurrence, phase, now, message) { CommandId = commandId, Evidence = evidence };
        var tradingEvent = new TradingEvent
        {
            Kind = TradingEventKind.ScheduledCloseChanged, Account = definition.CloseTarget!.Account, Connection = definition.CloseTarget.Connection,
            Generation = "scheduled-close:" + occurrence.Id, ReceivedAtUtc = progress.UpdatedAtUtc, ScheduledClose = progress, Message = message,
        };
        // Validation happens before appending, so an event that fails validation is never written.
        ScheduledCloseContract.Validate(tradingEvent);
        return _journal.AppendAsync(tradingEvent, token);
    }
}
