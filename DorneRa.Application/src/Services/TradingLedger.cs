/*
 * Folds a stream of trading events into in-memory state and produces a combined snapshot of
 * recorded intents, broker orders, statuses and executions. Apply sends every event to the
 * combined paper journal, then branches on its kind. Recorded-intent kinds (paper runs, scheduled
 * closes, protections, liquidations, risk checks and refusals, cancellations, amendments, order
 * intents) are validated, bound to one account and connection, stored by id, journaled and
 * returned early. Broker snapshot kinds are accepted only for the current generation, connection
 * and account, and update the order, status, execution and commission maps and the header's
 * completion state. Snapshot reads all of this without changing it, deriving fill quantity and
 * average price from executions that a later correction has not replaced.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Reduces one broker snapshot into immutable orders and observed executions.</summary>
public sealed class TradingLedger
{
    /// <summary>
    /// Latest progress per paper mandate id.
    /// </summary>
    private readonly Dictionary<string, StrategyPaperProgress> _paperRuns = [];
    private readonly CombinedPaperJournal _combinedPaper = new();
    private readonly Dictionary<string, OrderIntent> _intents = [];
    private readonly Dictionary<string, OrderCancellationIntent> _cancellations = [];
    private readonly Dictionary<string, OrderAmendmentIntent> _amendments = [];
    private readonly Dictionary<string, ScheduledCloseProgress> _scheduledCloses = [];
    private readonly Dictionary<string, OrderProtectionIntent> _protections = [];
    private readonly Dictionary<string, OrderLiquidationIntent> _liquidations = [];
    private readonly Dictionary<string, OrderRiskRejection> _riskRejections = [];
    private readonly Dictionary<string, OrderAmendmentRiskCheck> _amendmentChecks = [];
    private TradingLedgerSnapshot _header = new();
    /// <summary>
    /// Orders keyed by Key(), each stored with the generation of the snapshot that last reported
    /// it.
    /// </summary>
    private readonly Dictionary<string, (BrokerOrder Order, string Generation)> _orders = [];
    /// <summary>
    /// Sequence number of the most recently journaled event.
    /// </summary>
    private long _sequence;
    private readonly Dictionary<string, BrokerOrderStatus> _statuses = [];
    private readonly Dictionary<string, BrokerExecution> _executions = [];
    /// <summary>
    /// Generation in which each execution id was first seen; later repeats never change it.
    /// </summary>
    private readonly Dictionary<string, string> _executionGenerations = [];
    /// <summary>
    /// First receipt time and first-observation ordinal for each execution id.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset, long)> _executionReceipts = [];
    private readonly Dictionary<string, BrokerCommission> _commissions = [];
    /// <summary>
    /// Bounded journal of accepted events, oldest first; each Apply trims it to the newest 500.
    /// </summary>
    private readonly Queue<TradingJournalEntry> _journal = new();
    /// <summary>
    /// A positive sequence is used as given, otherwise the previous one plus one: with _sequence at
    /// 7, sequence 0 yields 8 and sequence 20 yields 20.
    /// </summary>
    public void Apply(TradingEvent item, long sequence = 0)
    {
        // The combined paper journal sees every event before any validation, including events that
        // later throw here or are dropped as another generation.
        _combinedPaper.Apply(item);
        if (item.Kind is TradingEventKind.StrategyPaperChanged)
        {
            StrategyPaperContract.Validate(item);
            var progress = item.StrategyPaper!;
            StrategyPaperRefresh.Validate(progress);
            // The first recorded event of any intent kind fixes the ledger's account and
            // connection in an Unverified header; the check that follows then throws for any later
            // event with a different pair.
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Strategy paper ledger identity changed.");
            }
            // An already known mandate must move validly from its recorded progress; a new mandate
            // with a refresh mode must first appear as Activated, while one without a refresh mode
            // may start at any outcome.
            if (_paperRuns.TryGetValue(progress.Mandate.Id, out var recorded))
            {
                StrategyPaperContract.ValidateProgress(recorded, progress);
            }
            else if (progress.Mandate.RefreshMode.HasValue && progress.Outcome != StrategyPaperOutcome.Activated)
            {
                throw new InvalidDataException("The owned paper mandate has no recorded activation.");
            }
            _paperRuns[progress.Mandate.Id] = progress;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.ScheduledCloseChanged)
        {
            ScheduledCloseContract.Validate(item);
            var progress = item.ScheduledClose!;
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Scheduled close ledger identity changed.");
            }
            // Later progress for the same occurrence id replaces the earlier one with no
            // transition check here.
            _scheduledCloses[progress.Occurrence.Id] = progress;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderProtectionChanged)
        {
            var protection = item.Protection ?? throw new InvalidDataException("Missing protection.");
            OrderProtectionContract.Validate(protection);
            // The protection plan's own connection and account must match the event envelope
            // before the ledger identity is considered.
            if (protection.Plan.Exposure.Connection.Key != item.Connection
                || protection.Plan.Exposure.Parent.Plan.Draft.Account != item.Account)
            {
                throw new InvalidDataException("Protection event identity mismatch.");
            }
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Protection ledger identity changed.");
            }
            // The previous protection is null for a new id, so the transition check also covers
            // the first record.
            OrderProtectionProgress.Validate(_protections.GetValueOrDefault(protection.Id), protection);
            _protections[protection.Id] = protection;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderLiquidationChanged)
        {
            var liquidation = item.Liquidation ?? throw new InvalidDataException("Missing liquidation.");
            OrderLiquidationContract.Validate(liquidation);
            if (liquidation.Plan.Connection.Key != item.Connection
                || liquidation.Plan.Parent.Plan.Draft.Account != item.Account)
            {
                throw new InvalidDataException("Liquidation event identity mismatch.");
            }
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Liquidation ledger identity changed.");
            }
            // Liquidations are replaced by id with no transition check against the earlier record.
            _liquidations[liquidation.Id] = liquidation;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderAmendmentRiskChecked)
        {
            OrderAmendmentRiskCheckValidator.Validate(item);
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Amendment risk ledger identity changed.");
            }
            // Risk checks are stored under the event id, not under an order or plan id.
            _amendmentChecks[item.Id] = item.AmendmentRiskCheck!;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderRiskRejected)
        {
            OrderRiskRejectionContract.Validate(item);
            if (_header.State == TradingLedgerState.Empty)
            {
                // Unlike other intent kinds, this header carries a message saying it was created
                // from recorded risk refusals.
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified,
                    Message = "Recorded entry risk refusals; no broker snapshot is available at this position."
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Risk rejection ledger identity changed.");
            }
            _riskRejections[item.Id] = item.RiskRejection!;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderCancellationChanged)
        {
            var cancellation = item.Cancellation ?? throw new InvalidDataException("Missing recorded cancellation.");
            // Cancellations get only this identity check, with no contract validation.
            if (cancellation.Plan.Connection.Key != item.Connection || cancellation.Plan.Target.Order.Account != item.Account)
            {
                throw new InvalidDataException("Cancellation identity mismatch.");
            }
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Cancellation ledger identity changed.");
            }
            _cancellations[cancellation.Id] = cancellation;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderAmendmentChanged)
        {
            var amendment = item.Amendment ?? throw new InvalidDataException("Missing recorded amendment.");
            if (amendment.Plan.Connection.Key != item.Connection
                || amendment.Plan.Target.Order.Account != item.Account)
            {
                throw new InvalidDataException("Amendment identity mismatch.");
            }
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Amendment ledger identity changed.");
            }
            _amendments[amendment.Id] = amendment;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.OrderIntentChanged)
        {
            var intent = item.Intent ?? throw new InvalidDataException("Missing recorded order intent.");
            OrderReconciliation.ValidateEvent(item);
            // The transition check runs only when an intent with the same id was recorded before.
            if (_intents.TryGetValue(intent.Id, out var previous)) OrderReconciliation.ValidatePrevious(previous, intent);
            if (intent.Plan.Connection.Key != item.Connection || intent.Plan.Draft.Account != item.Account)
            {
                throw new InvalidDataException("Intent identity mismatch.");
            }
            if (_header.State == TradingLedgerState.Empty)
            {
                _header = new TradingLedgerSnapshot
                {
                    Account = item.Account,
                    Connection = item.Connection,
                    State = TradingLedgerState.Unverified,
                    Message = "Recorded intentions; no broker snapshot is available at this position."
                };
            }
            if (_header.Account != item.Account || _header.Connection != item.Connection)
            {
                throw new InvalidDataException("Intent ledger identity changed.");
            }
            _intents[intent.Id] = intent;
            _sequence = sequence > 0 ? sequence : _sequence + 1;
            _journal.Enqueue(new TradingJournalEntry(_sequence, item));
            while (_journal.Count > 500) _journal.Dequeue();
            return;
        }
        if (item.Kind is TradingEventKind.SnapshotStarted)
        {
            // A non-empty connection means an earlier event fixed the identity; a new snapshot for
            // a different account or connection throws instead of replacing it.
            if (_header.Connection.Length > 0)
            {
                if (_header.Connection != item.Connection || _header.Account != item.Account)
                {
                    throw new InvalidDataException("Trading ledger identity changed.");
                }
            }
            // The header is rebuilt, so completion flags and messages from the earlier generation
            // are not carried over; stored orders, executions and recorded intents stay in their
            // own maps and survive.
            _header = new()
            {
                Account = item.Account,
                Connection = item.Connection,
                Generation = item.Generation,
                State = TradingLedgerState.Loading,
                StartedAtUtc = item.ReceivedAtUtc,
                LastReceivedAtUtc = item.ReceivedAtUtc,
                Message = "Receiving open orders, completed orders and the executions available from IB."
            };
        }
        else if (_header.State == TradingLedgerState.Empty)
        {
            // A broker event with no preceding start or recorded intent faults the header but is
            // still journaled and applied; in Faulted state completion markers are ignored, so it
            // cannot reach Ready.
            _header = new TradingLedgerSnapshot
            {
                Account = item.Account,
                Connection = item.Connection,
                Generation = item.Generation,
                State = TradingLedgerState.Faulted,
                Message = "No start of snapshot was recorded for this ledger."
            };
        }
        else if (item.Generation != _header.Generation || item.Connection != _header.Connection || item.Account != _header.Account)
        {
            return;
        }
        _sequence = sequence > 0 ? sequence : _sequence + 1;
        _journal.Enqueue(new TradingJournalEntry(_sequence, item));
        while (_journal.Count > 500) _journal.Dequeue();
        // Every accepted broker event, including the start itself, refreshes the last receipt
        // time.
        _header = _header with { LastReceivedAtUtc = item.ReceivedAtUtc };
        switch (item.Kind)
        {
            case TradingEventKind.OpenOrder:
                var order = item.Order ?? throw new InvalidDataException("Missing order.");
                if (order.Account != _header.Account) throw new InvalidDataException("Order account mismatch.");
                // With a permanent id the key is "perm:900"; without one it is session-scoped,
                // such as "session:g1:5:42" for generation g1, client 5, order 42.
                var key = Key(order.PermanentId, order.ClientId, order.OrderId, item.Generation);
                var sessionKey = Key(0, order.ClientId, order.OrderId, item.Generation);
                // When a permanent id appears, the session-keyed entry for the same client and
                // order is dropped and any status stored under it is merged into the permanent
                // key, so a status that arrived before its order is not lost.
                if (order.PermanentId > 0 && key != sessionKey)
                {
                    _orders.Remove(sessionKey);
                    if (_statuses.Remove(sessionKey, out var promotedStatus)) MergeStatus(key, promotedStatus);
                }
                // Once an order is seen as completed, a later report not marked completed cannot
                // reopen it; the completed status text is kept.
                if (_orders.TryGetValue(key, out var existingOrder) && existingOrder.Order.Completed && !order.Completed)
                {
                    order = order with { Completed = true, Status = existingOrder.Order.Status };
                }
                _orders[key] = (order, item.Generation);
                break;
            case TradingEventKind.OrderStatus:
                var status = item.OrderStatus ?? throw new InvalidDataException("Missing order status.");
                var statusKey = Key(status.PermanentId, status.ClientId, status.OrderId, item.Generation);
                // A status without a permanent id is matched to an order already stored in this
                // generation with the same client and order ids, possibly under a permanent key;
                // with no match the dictionary default has a null key and the session key is used.
                if (status.PermanentId <= 0)
                {
                    statusKey = _orders.FirstOrDefault(pair => pair.Value.Generation == item.Generation
                        && pair.Value.Order.ClientId == status.ClientId
                        && pair.Value.Order.OrderId == status.OrderId).Key ?? statusKey;
                }
                MergeStatus(statusKey, status);
                break;
            case TradingEventKind.Execution:
                var execution = item.Execution ?? throw new InvalidDataException("Missing execution.");
                // Executions must belong to the ledger account, have positive quantity and price
                // and a non-blank id.
                if (execution.Account != _header.Account || execution.Quantity <= 0 || execution.Price <= 0 || string.IsNullOrWhiteSpace(execution.ExecutionId))
                {
                    throw new InvalidDataException("Invalid execution.");
                }
                // A repeated id must agree on account, contract id, side, quantity and price;
                // other fields may differ because only the first payload is kept.
                if (_executions.TryGetValue(execution.ExecutionId, out var previous))
                {
                    if (previous.Account != execution.Account || previous.Instrument.ConId != execution.Instrument.ConId
                        || previous.Side != execution.Side || previous.Quantity != execution.Quantity || previous.Price != execution.Price)
                    {
                        throw new InvalidDataException("Conflicting execution payload for the same execution ID. A correction requires a distinct ID.");
                    }
                }
                _executions.TryAdd(execution.ExecutionId, execution);
                _executionGenerations.TryAdd(execution.ExecutionId, item.Generation);
                // The ordinal is the map's size after the first insertion, so the first execution
                // gets 1 and the second 2; a repeat keeps its original ordinal.
                _executionReceipts.TryAdd(execution.ExecutionId, (item.ReceivedAtUtc, _executions.Count));
                break;
            case TradingEventKind.Commission:
                var commission = item.Commission ?? throw new InvalidDataException("Missing commission.");
                // The last commission for an execution id wins; it is not checked against a known
                // execution or the account.
                _commissions[commission.ExecutionId] = commission;
                break;
            case TradingEventKind.OpenOrdersComplete:
                // Completion markers count only while Loading or Ready, so they are ignored after
                // invalidation or a fault.
                if (_header.State is TradingLedgerState.Loading or TradingLedgerState.Ready)
                {
                    _header = _header with { OpenOrdersComplete = true };
                }
                break;
            case TradingEventKind.CompletedOrdersComplete:
                if (_header.State is TradingLedgerState.Loading or TradingLedgerState.Ready)
                {
                    _header = _header with { CompletedOrdersComplete = true };
                }
                break;
            case TradingEventKind.ExecutionsComplete:
                if (_header.State is TradingLedgerState.Loading or TradingLedgerState.Ready)
                {
                    _header = _header with { ExecutionsComplete = true };
                }
                break;
            case TradingEventKind.Invalidated:
                // A Stale header stays Stale until the next snapshot start, because only Loading
                // can become Ready.
                _header = _header with { State = TradingLedgerState.Stale, Message = item.Message };
                break;
            case TradingEventKind.Error:
                _header = _header with { State = TradingLedgerState.Faulted, Message = item.Message };
                break;
        }
        // Ready requires all three completion markers in one Loading generation, in any order.
        if (_header.State == TradingLedgerState.Loading
            && _header.OpenOrdersComplete
            && _header.CompletedOrdersComplete
            && _header.ExecutionsComplete)
        {
            _header = _header with
            {
                State = TradingLedgerState.Ready,
                Message = "IB snapshot received. Execution history is limited to what IB returned; absent orders are not inferred cancelled. Refresh to discover other clients' orders."
            };
        }
    }
    /// <summary>
    /// A terminal status is never replaced by a non-terminal one; otherwise the newer status wins,
    /// but filled quantity never drops: existing Filled 300 and new Filled 200 keep 300 with the
    /// existing remaining and average fill price.
    /// </summary>
    private void MergeStatus(string key, BrokerOrderStatus status)
    {
        if (_statuses.TryGetValue(key, out var existing))
        {
            if (Terminal(existing.Status) && !Terminal(status.Status)) status = existing;
            else if (existing.Filled > status.Filled)
                status = status with { Filled = existing.Filled, Remaining = existing.Remaining, AverageFillPrice = existing.AverageFillPrice };
        }
        _statuses[key] = status;
    }
    public TradingLedgerSnapshot Snapshot()
    {
        // Executions are grouped by correction family and, for each family, the id with the
        // highest revision is taken as the latest.
        var latest = _executions.Values
            .GroupBy(item => CorrectionFamily(item.ExecutionId).Family)
            .ToDictionary(group => group.Key,
                group => group.MaxBy(item => CorrectionFamily(item.ExecutionId).Revision)!.ExecutionId);
        // The third argument marks an execution as superseded when it is not its family's latest;
        // the commission is null when none was received.
        var executions = _executions.Values.Select(item => new ObservedExecution(
            item, _commissions.GetValueOrDefault(item.ExecutionId),
            latest[CorrectionFamily(item.ExecutionId).Family] != item.ExecutionId)
        { FirstReceivedAtUtc = _executionReceipts[item.ExecutionId].Item1,
          FirstObservationOrdinal = _executionReceipts[item.ExecutionId].Item2,
          Generation = _executionGenerations[item.ExecutionId] }).ToArray();
        var orders = _orders.Select(pair =>
        {
            var order = pair.Value.Order;
            _statuses.TryGetValue(pair.Key, out var status);
            // For an order with a permanent id, executions match on that id; otherwise only
            // executions without one, from the same generation, with the same client and order ids
            // match; superseded executions and other accounts never count.
            var activeExecutions = executions.Where(item =>
                !item.Superseded
                && item.Execution.Account == order.Account
                && (order.PermanentId > 0
                    ? item.Execution.PermanentId == order.PermanentId
                    : item.Execution.PermanentId == 0
                        && _executionGenerations[item.Execution.ExecutionId] == pair.Value.Generation
                        && item.Execution.ClientId == order.ClientId
                        && item.Execution.OrderId == order.OrderId)).ToArray();
            // Average price is the quantity-weighted mean: 100 at 10 and 50 at 13 give 1650 / 150
            // = 11; with no fills it is null.
            var filled = activeExecutions.Sum(item => item.Execution.Quantity);
            // Only orders last reported in the header's generation are current; older ones are
            // labelled historical whatever their status says.
            var current = pair.Value.Generation == _header.Generation;
            return new ObservedOrder(order, status, current,
                filled, filled == 0 ? null
                    : activeExecutions.Sum(item => item.Execution.Quantity * item.Execution.Price) / filled,
                current && (status?.Filled is { } reported && reported != filled)
                    ? "Status quantity differs from received executions; history/reconciliation is incomplete."
                    : current ? "Execution quantity is derived from execution IDs, not order status."
                    : "Historical order; not observed in this snapshot.");
        }).OrderBy(item => item.Order.ClientId).ThenBy(item => item.Order.OrderId).ToArray();
        // Amendment risk checks and paper runs become null when empty, while the other collections
        // become empty arrays.
        return _header with
        {
            AmendmentRiskChecks = _amendmentChecks.Count == 0
                ? null : [.. _amendmentChecks.Values],
            StrategyPaperRuns = _paperRuns.Count == 0
                ? null : [.. _paperRuns.Values],
            ScheduledCloses = [.. _scheduledCloses.Values],
            Protections = [.. _protections.Values],
            Liquidations = [.. _liquidations.Values],
            RiskRejections = [.. _riskRejections.Values],
            Intents = [.. _intents.Values],
            Cancellations = [.. _cancellations.Values],
            Amendments = [.. _amendments.Values],
            Orders = orders,
            Executions = executions,
            Journal = _journal.ToArray()
        };
    }
    /// <summary>
    /// Exact, case-sensitive match against four broker status strings.
    /// </summary>
    public static bool Terminal(string status)
        => status is "Filled" or "Cancelled" or "ApiCancelled" or "Inactive";
    /// <summary>
    /// Orders with a permanent id share one key across generations; others are keyed per
    /// generation, client and order.
    /// </summary>
    private static string Key(long permanentId, int clientId, int orderId, string generation)
        => permanentId > 0 ? "perm:" + permanentId : $"session:{generation}:{clientId}:{orderId}";
    /// <summary>
    /// Splits an execution id at its last dot when the suffix is only digits fitting a long: "x.12"
    /// gives ("x", 12), while "x.1a", "x." and ".5" are their own family with revision 0, since a
    /// leading dot is not treated as a separator.
    /// </summary>
    internal static (string Family, long Revision) CorrectionFamily(string id)
    {
        int separator = id.LastIndexOf('.');
        return separator > 0
            && long.TryParse(id.AsSpan(separator + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out long revision)
            ? (id[..separator], revision) : (id, 0);
    }
}
