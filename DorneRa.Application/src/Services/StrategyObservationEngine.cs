/*
 * Replays committed market events through one signal source, FutureTrend or AutoTrade, or hands
 * every event to a combined engine, and returns a frame per event. Each event updates a private
 * instrument runtime whose clock is set to the event's availability time, then feeds the signal
 * source. Only when the source returns a result does it capture broker risk context, and then it
 * either evaluates account-level candidate selection or builds one bracket and checks it against
 * risk. Events must arrive in order, because the index, the last dispatch time and the source
 * sequence carry over between calls. Any exception marks the engine failed for good, and Verify
 * reruns a recorded frame against its stored context, comparing JSON.
 */
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class StrategyObservationEngine
{
    readonly StrategyObservationConfiguration _config;
    readonly string _method;
    readonly Clock _clock = new();
    readonly InstrumentRuntimeCoordinator? _runtime;
    readonly CombinedStrategyObservationEngine? _combined;
    readonly FutureTrendBlockSignals? _ftf;
    readonly AutoTradeReplaySignals? _auto;
    /// <summary>
    /// Kept across events and handed to RecordedMarketProjection.Apply with each record; comparison
    /// ignores case.
    /// </summary>
    readonly HashSet<string> _removed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Count of processed events, starting at 1. It replaces the record's own Sequence before the
    /// signal sources see it.
    /// </summary>
    long _index;
    string _path = "";
    /// <summary>
    /// Dispatch time of the previous captured context, so each later capture must not go back in
    /// time.
    /// </summary>
    DateTimeOffset? _lastDispatch;
    bool _failed;
    readonly CommittedMarketSequence _sourceSequence = new();

    public StrategyObservationEngine(StrategyObservationConfiguration configuration, string method = "committed-signal-dispatch-risk-v1", IBenchmarkPriceIndex? benchmarkIndex = null)
    {
        if (!StrategyObservationMethods.Supported(method)) throw new ArgumentException("Unsupported observation method.", nameof(method));
        _method = method;
        // A JSON round trip yields a separate copy, so later changes the caller makes to its
        // configuration object do not reach the engine.
        _config = JsonSerializer.Deserialize<StrategyObservationConfiguration>(JsonSerializer.Serialize(configuration))!;
        var signals = _config.Signals;
        // The combined strategy with the combined method delegates everything, leaving the runtime
        // and both signal sources null.
        if (signals.Strategy == BacktestStrategy.Combined && method == "committed-combined-account-priority-v4")
        {
            _combined = new CombinedStrategyObservationEngine(_config, benchmarkIndex);
            return;
        }
        if (method == "committed-combined-account-priority-v4" || _config.CombinedLabels is not null)
            throw new ArgumentException("Combined observation metadata requires the combined strategy and method.");
        // Among these checks, quantity must be a positive whole number, so 2.5 fails because
        // Truncate gives 2. EntryTimeout must lie in (0, 1 day]. The connection is required here,
        // which later connection comparisons rely on.
        if (string.IsNullOrWhiteSpace(_config.Account) || _config.Connection is not { } connection || string.IsNullOrWhiteSpace(connection.Host) || connection.Port <= 0 || connection.ClientId < 0 || connection.ConnectedAtUtc == default || string.IsNullOrWhiteSpace(_config.StrategyLabel) || _config.StrategyLabel.Length > 80 || signals.Strategy is not (BacktestStrategy.FutureTrendFollowing or BacktestStrategy.AutoTrade) || signals.StrategyPriority is not null || signals.AutoTradeAdmission is not null || signals.RuleSet != FutureTrendRuleSet.Legacy13BarBlocksV1 || signals.ExecutionModel != BacktestExecutionModel.NextQuoteSizeV1 || signals.StudyStartUtc is not null || signals.StudyEndUtc is not null ||
            !Enum.IsDefined(signals.ProtectionUnit) ||
            signals.Quantity <= 0 || signals.Quantity != decimal.Truncate(signals.Quantity) ||
            signals.StopAmount <= 0 || signals.TargetAmount <= 0 || signals.StopPoints <= 0 ||
            signals.TargetPoints <= 0 || signals.EntryTimeout <= TimeSpan.Zero ||
            signals.EntryTimeout > TimeSpan.FromDays(1) || signals.MaxQuoteAge <= TimeSpan.Zero)
            throw new ArgumentException("Invalid observation account, connection, strategy or bracket configuration.");
        // Account snapshots and market data are disabled, so the runtime is fed only by recorded
        // events through the projection.
        _runtime = new InstrumentRuntimeCoordinator(_clock, accountSnapshotsEnabled: false, marketDataEnabled: false);
        if (signals.Strategy == BacktestStrategy.FutureTrendFollowing)
            _ftf = new(signals.SourceKey, signals.BenchmarkKey, signals.TradingTimeZoneId, signals.TradingStart, signals.TradingEnd, benchmarkIndex);
        else
            _auto = new(signals, false);
    }

    /// <summary>
    /// Public callers carry no reservations from other dispatches.
    /// </summary>
    public StrategyObservationFrame Process(CommittedMarketEvent source, bool proposalsEnabled, Func<OrderRiskContext> capture)
        => ProcessReserved(source, proposalsEnabled, capture, []);

    internal StrategyObservationFrame ProcessReserved(
        CommittedMarketEvent source,
        bool proposalsEnabled,
        Func<OrderRiskContext> capture,
        IReadOnlyList<BracketDraft> reservations)
    {
        if (_failed) throw new InvalidOperationException("A failed observation engine cannot resume.");
        try
        {
            return _combined != null
                ? _combined.Process(source, proposalsEnabled, capture)
                : ProcessCore(source, proposalsEnabled, capture, reservations);
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    StrategyObservationFrame ProcessCore(
        CommittedMarketEvent source, bool enabled, Func<OrderRiskContext> capture,
        IReadOnlyList<BracketDraft> reservations)
    {
        var record = source.Event;
        // The source is observed before any state changes.
        _sourceSequence.Observe(source);
        _path = source.RecordingPath;
        // With the clock set to the event time, the 30-second staleness mark below is measured
        // from that event, not from wall time.
        _clock.UtcNow = record.AvailableAtUtc;
        // The index advances even for events that produce no signal.
        _index++;
        RecordedMarketProjection.Apply(_runtime!, _removed, record);
        _runtime!.MarkStale(TimeSpan.FromSeconds(30), true);
        var markets = _runtime.Snapshot();
        var recorded = record with { Sequence = _index };
        var ftf = _ftf?.OnEvent(recorded, new FutureTrendEntryGate());
        var auto = _auto?.OnEvent(recorded, markets, new AutoTradeGate(), _ => false);
        // With no strategy result, capture is never called and the frame carries no risk or
        // decision.
        if (ftf is null && auto is null)
            return new(_index, _path, record, enabled, null, null);
        var context = capture();
        // A dispatch time equal to the signal time or the previous dispatch is allowed. Only an
        // earlier time fails.
        if (context.NowUtc < record.AvailableAtUtc || (_lastDispatch is { } last && context.NowUtc < last))
            throw new InvalidDataException("Dispatch clock precedes the signal or an earlier assessment.");
        _lastDispatch = context.NowUtc;
        // The captured market data is replaced by the runtime snapshot, so risk is judged on
        // replayed quotes.
        var risk = OrderRiskInputs.Capture(context with { Market = markets });
        var accountReasons = new List<string>();
        // The identity is built only when ConnectedAtUtc is set. Otherwise null is compared with
        // the required configured connection and the reason is added.
        if (risk.Session.State != BrokerConnectionState.Connected ||
            (risk.Session.ConnectedAtUtc is var connectedAt and not null ? BrokerConnectionIdentity.From(risk.Session) : null) != _config.Connection)
            accountReasons.Add("The bound broker connection epoch is no longer connected.");
        if (risk.Session.ConnectedAtUtc > risk.NowUtc || risk.Portfolio.StartedAtUtc > risk.NowUtc || risk.Ledger.StartedAtUtc > risk.NowUtc || risk.Ledger.LastReceivedAtUtc > risk.NowUtc || risk.Portfolio.CompletedAtUtc > risk.NowUtc)
            accountReasons.Add("Broker snapshot contains future-dated boundaries.");
        if (auto is not null && StrategyObservationMethods.SelectsUsingAccount(_method))
        {
            var selection = AutoTradeAccountRiskSelection.Evaluate(
                auto, _config, risk, accountReasons, reservations);
            // This is null when no evaluated candidate carries the selected key.
            var selected = selection.EvaluatedCandidates.FirstOrDefault(c => c.InstrumentKey == selection.SelectedCandidateKey);
            var marketOpened = auto.Reason == AutoTradeDecisionReason.Candidate;
            if (!marketOpened)
                accountReasons.Add($"Market signal: {auto.Reason}");
            else if (selected is null)
            {
                accountReasons.Add("No market-eligible candidate passed the captured account risk checks.");
                accountReasons.AddRange(selection.EvaluatedCandidates.SelectMany(
                    c => c.Reasons));
            }
            if (!enabled) accountReasons.Add("New proposals are disabled for this observation session.");
            // Precedence is no signal, then disabled, then rejected when nothing was selected,
            // otherwise eligible.
            var accountDisposition = !marketOpened ? StrategyObservationDisposition.NoSignal : !enabled ? StrategyObservationDisposition.Disabled : selected is null ? StrategyObservationDisposition.Rejected : StrategyObservationDisposition.Eligible;
            return new(_index, _path, record, enabled, risk, new(
                ftf, auto, selected?.Draft, selected?.Risk, accountDisposition, [.. accountReasons.Distinct()])
            { AccountSelection = selection });
        }
        if (!enabled) accountReasons.Add("New proposals are disabled for this observation session.");
        var signal = ftf?.Reason == FutureTrendDecisionReason.Signal || auto?.Reason == AutoTradeDecisionReason.Candidate;
        if (!signal) accountReasons.Add($"Market signal: {(ftf?.Reason.ToString() ?? auto!.Reason.ToString())}");
        BracketDraft? draft = null;
        OrderRiskReport? report = null;
        if (signal)
        {
            var key = ftf?.CandidateKey ?? auto!.CandidateKey;
            var direction = ftf?.Direction ?? auto!.Direction;
            // AutoTrade sizes its own candidate, while FutureTrend uses the configured quantity.
            var quantity = ftf is null ? auto!.Quantity : _config.Signals.Quantity;
            try
            {
                // The instrument lookup ignores case, and a missing instrument passes null to the
                // builder.
                draft = ObservedBracketBuilder.Build(_config, markets.FirstOrDefault(s => s.Instrument.StableKey.Equals(key, StringComparison.OrdinalIgnoreCase)), direction, quantity, record.AvailableAtUtc);
                report = OrderRiskValidator.EvaluateReserved(draft, _config.Risk, risk, reservations);
                accountReasons.AddRange(report.Reasons);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OverflowException or ArgumentOutOfRangeException)
            {
                accountReasons.Add($"Cannot construct the observed bracket: {ex.Message}");
            }
            if (auto is not null)
            {
                // This is the latest transmission claim for this strategy label and connection.
                // Max over nullable values yields null when there are no claims.
                var lastClaim = risk.Ledger.Intents.Where(i => i.TransmissionClaimedAtUtc != null && i.Plan.Draft.Strategy == _config.StrategyLabel && i.Plan.Connection == _config.Connection).Select(i => i.TransmissionClaimedAtUtc).Max();
                // For example, with a 5-minute interval, a claim at 10:00 and now at 10:03, a
                // reason is added. A claim dated after now also paces.
                if (lastClaim is { } claimed && (claimed > risk.NowUtc || risk.NowUtc - claimed < _config.Signals.AutoTrade.MinimumEntryInterval))
                    accountReasons.Add("AutoTrade is paced by a recorded transmission claim for this account and strategy.");
            }
        }
        // Any collected reason, including connection or snapshot problems, makes a signalled,
        // enabled decision Rejected.
        var disposition = !signal ? StrategyObservationDisposition.NoSignal : !enabled ? StrategyObservationDisposition.Disabled : accountReasons.Count > 0 ? StrategyObservationDisposition.Rejected : StrategyObservationDisposition.Eligible;
        return new(_index, _path, record, enabled, risk, new(
            ftf, auto, draft, report, disposition, [.. accountReasons.Distinct()]));
    }

    /// <summary>
    /// This advances the same counters as Process, so recorded frames must be verified in their
    /// original order. A frame without context throws when capture is called.
    /// </summary>
    public StrategyObservationFrame Verify(StrategyObservationFrame recorded)
    {
        var replayed = Process(new(recorded.RecordingPath, recorded.MarketEvent), recorded.ProposalsEnabled,
            () => recorded.Context ?? throw new InvalidDataException("Missing broker decision inputs."));
        if (JsonSerializer.Serialize(replayed) != JsonSerializer.Serialize(recorded))
        {
            _failed = true;
            throw new InvalidDataException("Observation decision differs from reconstruction.");
        }
        return replayed;
    }

    /// <summary>
    /// A TimeProvider whose current time is a settable field, set per event.
    /// </summary>
    sealed class Clock : TimeProvider { public DateTimeOffset UtcNow; public override DateTimeOffset GetUtcNow() => UtcNow; }
}
