/*
 * Checks that a scheduled bracket-close task and each recorded progress event for it are
 * internally consistent, throwing InvalidDataException on the first rule broken. ValidateTarget
 * checks the task definition and its close target alone. Validate runs ValidateTarget first, then
 * ties the event to that target, occurrence and phase. When exposure evidence is attached,
 * Validate also requires the recorded order fills and account position to add up to the open
 * quantity. A Closed phase additionally needs flat, terminal-order evidence.
 */
using System.Text.Json;

namespace DorneRa.Domain;

public static class ScheduledCloseContract
{
    public static void ValidateTarget(SessionTaskDefinition? definition)
    {
        if (definition is null) throw new InvalidDataException("Missing scheduled close definition.");
        ScheduledCloseTarget? target = definition.CloseTarget;
        // Only unreviewed CloseBracket tasks with a target pass. Weekdays must lie in 1..127, so
        // zero is rejected. The offset stays within a day either way, lateness is 1 to 1440
        // minutes, the target's instrument must equal the definition's, and the risk
        // acknowledgement must be set.
        if (definition.Action != SessionTaskAction.CloseBracket || definition.RequiresReview || target is null ||
            string.IsNullOrWhiteSpace(definition.Id) || definition.Id.Length > 100 ||
            string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 120 ||
            !Enum.IsDefined(definition.Trigger) || definition.Weekdays is < 1 or > 127 ||
            definition.OffsetMinutes is < -1440 or > 1440 ||
            definition.MaximumLatenessMinutes is < 1 or > 1440 ||
            string.IsNullOrWhiteSpace(target.ParentIntentId) || target.ParentIntentId.Length > 100 ||
            string.IsNullOrWhiteSpace(target.Account) || target.Account.Length > 100 ||
            string.IsNullOrWhiteSpace(target.Connection) || target.Connection.Length > 500 ||
            string.IsNullOrWhiteSpace(target.InstrumentKey) || target.InstrumentKey != definition.InstrumentKey ||
            !target.CancellationAndMarketRiskAcknowledged)
            throw new InvalidDataException("Select the exact bracket, account and connection, and acknowledge cancellation and market-execution risk.");
    }

    public static void Validate(TradingEvent item)
    {
        ScheduledCloseProgress progress = item.ScheduledClose ??
            throw new InvalidDataException("Missing scheduled close progress.");
        ValidateTarget(progress.Definition);
        // The null-forgiving operator holds because ValidateTarget has already thrown on a missing
        // target.
        ScheduledCloseTarget target = progress.Definition.CloseTarget!;
        SessionOccurrence occurrence = progress.Occurrence ??
            throw new InvalidDataException("Missing scheduled close occurrence or message.");
        if (progress.Message is null)
            throw new InvalidDataException("Missing scheduled close occurrence or message.");
        // The generation must be "scheduled-close:" plus the occurrence ID. Phases other than
        // Occurrence and Closed need a Running occurrence, and Closed needs Completed, while
        // Occurrence accepts any valid state. Neither the planned nor the updated occurrence time
        // may be later than the progress timestamp.
        if (item.Kind != TradingEventKind.ScheduledCloseChanged || item.Account != target.Account ||
            item.Connection != target.Connection || item.Generation != "scheduled-close:" + occurrence.Id ||
            progress.UpdatedAtUtc != item.ReceivedAtUtc || !Enum.IsDefined(progress.Phase) ||
            !Enum.IsDefined(occurrence.State) ||
            occurrence.TaskId != progress.Definition.Id || occurrence.Name != progress.Definition.Name ||
            string.IsNullOrWhiteSpace(occurrence.Id) || occurrence.Id.Length > 250 ||
            occurrence.PlannedUtc > progress.UpdatedAtUtc || occurrence.UpdatedUtc > progress.UpdatedAtUtc ||
            occurrence.PlannedUtc == DateTimeOffset.MinValue ||
            (progress.Phase is not (ScheduledClosePhase.Occurrence or ScheduledClosePhase.Closed) &&
             occurrence.State != SessionRunState.Running) ||
            progress.Phase == ScheduledClosePhase.Closed && occurrence.State != SessionRunState.Completed ||
            progress.Message.Length > 8000)
            throw new InvalidDataException("Invalid scheduled close identity, phase or occurrence.");
        // An ID passes if it is either the task ID, a colon and the session date as yyyy-MM-dd, or
        // "manual:" followed by a 32-hex-digit GUID. The slice from 7 skips the seven characters
        // of "manual:".
        if (occurrence.Id != progress.Definition.Id + ":" + occurrence.SessionDate.ToString("yyyy-MM-dd") &&
            (!occurrence.Id.StartsWith("manual:", StringComparison.Ordinal) ||
             !Guid.TryParseExact(occurrence.Id[7..], "N", out _)))
            throw new InvalidDataException("Invalid scheduled or manual occurrence ID.");
        bool sent = progress.Phase is ScheduledClosePhase.CancellationPrepared or ScheduledClosePhase.CancellationObserved or
            ScheduledClosePhase.LiquidationPrepared or ScheduledClosePhase.LiquidationObserved;
        // The four cancellation and liquidation phases must carry a non-blank command ID, and
        // every other phase must not. A null ID compares as not over 100.
        if (sent != (!string.IsNullOrWhiteSpace(progress.CommandId)) || progress.CommandId?.Length > 100)
            throw new InvalidDataException("Scheduled close command reference does not match its phase.");
        ScheduledCloseEvidence? evidence = progress.Evidence;
        if (evidence is not null)
        {
            // Evidence needs at least three orders with distinct permanent IDs, all on the
            // target's account and instrument. Each fill count must equal its last status's
            // Filled, so a missing status fails. An order whose status is "Filled" must be fully
            // executed.
            if (string.IsNullOrWhiteSpace(evidence.TradingGeneration) || string.IsNullOrWhiteSpace(evidence.PortfolioGeneration)
                || evidence.ObservedAtUtc > progress.UpdatedAtUtc || evidence.OpenQuantity < 0 || evidence.Orders is null ||
                evidence.Orders.Count < 3 || evidence.Orders.Any(order => !order.ObservedInCurrentSnapshot ||
                    order.Order.Account != target.Account || order.Order.Instrument.StableKey != target.InstrumentKey ||
                        order.Order.PermanentId <= 0 || order.ExecutionQuantity < 0 ||
                        order.ExecutionQuantity != order.LastStatus?.Filled || order.Order.Quantity is not > 0 ||
                        order.Order.Quantity < order.ExecutionQuantity || OrderLiquidationContract.Status(order) == "Filled" &&
                        order.ExecutionQuantity != order.Order.Quantity) ||
                evidence.Orders.Select(order => order.Order.PermanentId).Distinct().Count() != evidence.Orders.Count)
                throw new InvalidDataException("Invalid scheduled close exposure evidence.");
            // The entry is the one order carrying the parent intent as its reference with no
            // parent ID.
            ObservedOrder[] entries = evidence.Orders.Where(order => order.Order.OrderReference ==
                target.ParentIntentId && order.Order.ParentId == 0).ToArray();
            // All other orders must be on the opposite side, and open quantity is entry fills
            // minus their fills. For example, a BUY entry filled 5 and a SELL exit filled 2 give 3
            // open and a position of +3. A SELL entry would give -3.
            if (entries.Length != 1 || entries[0].Order.Side is not ("BUY" or "SELL") ||
                evidence.Orders.Where(order => order != entries[0]).Any(order => order.Order.Side !=
                    (entries[0].Order.Side == "BUY" ? "SELL" : "BUY")) ||
                entries[0].ExecutionQuantity - evidence.Orders.Where(order => order != entries[0]).Sum(order => order.ExecutionQuantity) != evidence.OpenQuantity ||
                evidence.AccountPosition != (entries[0].Order.Side == "BUY" ? evidence.OpenQuantity : -evidence.OpenQuantity))
                throw new InvalidDataException("Scheduled close fills and position do not explain the recorded exposure.");
        }
        // This requires evidence to be present and, because the evidence block above has already
        // run, to be well formed. On top of that, the open quantity and position must be zero and
        // every order terminal.
        if (progress.Phase == ScheduledClosePhase.Closed)
        {
            ScheduledCloseEvidence? closedEvidence = progress.Evidence;
            if (closedEvidence is null || closedEvidence.OpenQuantity != 0 || closedEvidence.AccountPosition != 0 ||
                closedEvidence.Orders.Any(order => !OrderLiquidationContract.Terminal(order)))
                throw new InvalidDataException("Closing a scheduled run requires flat position and terminal-order evidence.");
        }
    }
}
