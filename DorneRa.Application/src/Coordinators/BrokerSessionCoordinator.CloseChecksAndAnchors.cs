/*
 * Verifies broker previous-close values for subscribed instruments against the daily-bar history,
 * and fills the bar window around a base-100 anchor. Both read per-instrument state from the
 * runtime coordinator by stable key. A close-check pass keeps one retry record per instrument in
 * _closeChecks, and a gate lets only one pass run at a time. An anchor backfill tries bars already
 * loaded through the session hook first, then the archive, and only then a broker request. Bars
 * from any of these sources are applied to runtime, observed, recorded as data capability, logged,
 * and reported to the backfill queue and the operation list.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
    private async Task CheckPrimaryClosesAsync(CancellationToken token)
    {
        // A zero timeout means that, while another pass holds the gate, this call returns at once
        // and does not queue behind it.
        if (!await _closeCheckGate.WaitAsync(0, token))
            return;

        try
        {
            foreach (var state in _runtimeCoordinator.Snapshot())
            {
                // Once the connection leaves Connected, the pass stops, and the remaining
                // instruments wait for a later pass.
                if (_snapshot.State != BrokerConnectionState.Connected) break;
                if (!state.IsSubscribed) continue;
                var quote = state.Quote;
                if (quote is null || quote.Last <= 0
                    || quote.PreviousClose is not > 0
                    || !PrimarySessionCloseResolver.Supports(state.Instrument)) continue;
                var now = DateTimeOffset.UtcNow;
                var session = MarketAnalysisService.MarketDate(state.Instrument, now);
                // The quote must belong to the current market date, because a quote from an
                // earlier session carries that session's previous close.
                if (MarketAnalysisService.MarketDate(state.Instrument, quote.TimestampUtc) != session)
                    continue;
                var inputs = _previousCloseInputs.GetValueOrDefault(state.Instrument.StableKey);
                // A stored previous-close input wins over the quote's own value only when it is
                // positive and timestamped in the same session.
                var brokerClose = inputs is { PreviousClose: > 0 } input
                    && MarketAnalysisService.MarketDate(state.Instrument, input.TimestampUtc) == session
                    ? input.PreviousClose!.Value : quote.PreviousClose!.Value;
                var key = state.Instrument.StableKey;
                var existing = _closeChecks.GetValueOrDefault(key);
                // The reference is the close of the newest daily bar dated before the session, or
                // null when there is none.
                var reference = state.DailyBars.LastOrDefault(bar => bar.Date < session)?.Close;
                var calendar = (state.Instrument.TimeZoneId, state.Instrument.LiquidHours, state.Instrument.TradingHours);
                // The instrument is skipped when its record matches this session, broker close,
                // reference and calendar, and is also completed, out of attempts (3), or waiting
                // for its retry time.
                if (existing is not null
                    && existing.Session == session
                    && existing.BrokerClose == brokerClose
                    && existing.DailyClose == reference
                    && existing.Calendar == calendar
                    && (existing.Completed || existing.Attempts >= 3 || existing.RetryAtUtc > now))
                {
                    continue;
                }
                // Any change in session, broker close, reference or calendar restarts the count at
                // 1. For example, a matching record with Attempts 2 whose retry time has passed
                // gives 3; on the next pass the limit of 3 skips it.
                var attempts = existing is not null
                    && existing.Session == session
                    && existing.BrokerClose == brokerClose
                    && existing.DailyClose == reference
                    && existing.Calendar == calendar
                    ? existing.Attempts + 1 : 1;
                // The record is written before the await with Completed false, so a failure still
                // leaves a retry time. The backoff grows by one minute per attempt: attempt 3
                // waits until now plus 3 minutes.
                _closeChecks[key] = new CloseCheck(
                    session,
                    brokerClose,
                    reference,
                    calendar,
                    attempts,
                    now.AddMinutes(attempts),
                    false);
                try
                {
                    var completed = await ConfirmPreviousCloseAsync(
                        state,
                        session,
                        brokerClose,
                        attempts,
                        token);
                    // The daily close is re-read from fresh state. If the confirmation changed the
                    // bars, the next pass sees a different reference and starts over at attempt 1.
                    _closeChecks[key] = _closeChecks[key] with
                    {
                        Completed = completed,
                        DailyClose = _runtimeCoordinator.GetState(key)?.DailyBars
                            .LastOrDefault(bar => bar.Date < session)?.Close
                    };
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    await CloseNoticeAsync(state, session, null, brokerClose, null, null, null,
                        "check-failed", "retain-reference", attempts, ex.Message, token);
                }
            }
        }
        finally
        {
            // Releasing in finally keeps a thrown or cancelled pass from blocking every later
            // pass.
            _closeCheckGate.Release();
        }
    }

    /// <summary>
    /// Loads the bars that a base-100 anchor needs, ending at the request's end timestamp and
    /// spanning its duration. A broker request is made only when neither session-loaded bars
    /// containing the anchor nor archive bars are found, and the queue and operation state are
    /// updated on every path.
    /// </summary>
    private async Task HealBase100AnchorAsync(
        Base100AnchorBackfillRequest request,
        CancellationToken cancellationToken)
    {
        var state = _runtimeCoordinator.GetState(request.InstrumentKey);
        // When the instrument is absent, the request is marked skipped, its operation Failed, and
        // a warning is logged, with no broker call.
        if (state is null)
        {
            _runtimeCoordinator.Base100AnchorBackfillQueue.MarkSkipped(
                request,
                "Instrument is not in runtime.");
            UpsertBase100Operation(
                request,
                BrokerOperationState.Failed,
                "Instrument is not in runtime.");
            await _diagnostics.RecordAsync(
                new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Severity = BrokerDiagnosticSeverity.Warning,
                    Kind = BrokerDiagnosticKind.Request,
                    Source = "base100-backfill",
                    InstrumentKey = request.InstrumentKey,
                    Message =
                        $"{request.InstrumentKey}: base100-backfill {request.Anchor.Id} skipped because the instrument is not in runtime."
                },
                cancellationToken);
            return;
        }

        var instrumentLabel = ResolveInstrumentLabel(state.Instrument);
        // The window start is end minus duration; for example, an end of 15:00 with a 2-hour
        // duration gives 13:00.
        var fromUtc = request.EndTimestampUtc - request.Duration;
        // Without a SessionBarsLoaded handler, the bars count as not loaded, and the archive is
        // tried instead.
        var loadedFromSession = SessionBarsLoaded is null
            ? false
            : await SessionBarsLoaded(
                state.Instrument,
                fromUtc,
                request.EndTimestampUtc,
                cancellationToken);
        // The state is re-read after the hook, and bars inside the inclusive window are taken in
        // ascending timestamp order.
        var localInstrumentBars = loadedFromSession
            ? _runtimeCoordinator.GetState(request.InstrumentKey)?.Bars
                .Where(b => b.TimestampUtc >= fromUtc && b.TimestampUtc <= request.EndTimestampUtc)
                .OrderBy(b => b.TimestampUtc)
                .ToArray() ?? Array.Empty<RealtimeBarSnapshot>()
            : Array.Empty<RealtimeBarSnapshot>();
        var archiveBars = loadedFromSession
            ? localInstrumentBars
            : await TryLoadBase100AnchorFromArchiveAsync(
                request,
                instrumentLabel,
                cancellationToken);
        // Session bars that do not produce the anchor are dropped, so the flow falls through to
        // the broker request; archive bars are not checked this way.
        if (loadedFromSession
            && !Base100Calculator.ComputeBase100Series(
                    archiveBars,
                    request.Anchor,
                    request.MarketDate).AnchorFound)
            archiveBars = Array.Empty<RealtimeBarSnapshot>();
        if (archiveBars.Count > 0)
        {
            _runtimeCoordinator.ApplyHistoricalRealtimeBars(archiveBars);
            ObserveHistoricalBars(archiveBars);
            _runtimeCoordinator.Base100AnchorBackfillQueue.MarkLoadedFromArchive(request, archiveBars.Count);
            // The capability is recorded with the timestamp of the final bar in the array.
            if (archiveBars[^1] is { } last)
                await RecordDataCapabilityAsync(last.InstrumentKey, BrokerFeedKind.Bars, last.TimestampUtc, cancellationToken, true);

            var archiveSource = loadedFromSession ? "shared session" : "archive";
            var completedMessage =
                $"{instrumentLabel}: base100-backfill {request.Anchor.Id} found {archiveBars.Count} bars in {archiveSource}; broker request skipped.";
            await _diagnostics.RecordAsync(
                new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Severity = BrokerDiagnosticSeverity.Info,
                    Kind = BrokerDiagnosticKind.Request,
                    Source = "base100-backfill",
                    InstrumentKey = request.InstrumentKey,
                    Message = completedMessage
                },
                cancellationToken);
            UpsertBase100Operation(request, BrokerOperationState.Succeeded, completedMessage);
            return;
        }

        await _diagnostics.RecordAsync(
            new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Trace,
                Kind = BrokerDiagnosticKind.Request,
                Source = "base100-backfill",
                InstrumentKey = request.InstrumentKey,
                Message =
                    $"{instrumentLabel}: base100-backfill {request.Anchor.Id} archive missing; broker request."
            },
            cancellationToken);

        // Reached only when neither the session nor the archive supplied bars.
        var requestedBars = await _sessionClient.BackfillHistoricalRealtimeBarsAsync(state.Instrument, request, cancellationToken);

        // Sorting puts the archive appends in time order and makes ordered[^1] the newest bar.
        var ordered = requestedBars
            .OrderBy(item => item.TimestampUtc)
            .ToArray();
        foreach (var bar in ordered)
        {
            // Each bar is appended on its own through the archive wrapper, tagged with the
            // base100-backfill source.
            await ArchiveMarketDataAsync(
                () => _marketDataArchive!.AppendHistoricalRealtimeBarAsync(bar, cancellationToken),
                bar.InstrumentKey,
                "base100-backfill",
                cancellationToken);
        }

        // The bars are applied even when empty, but the capability is recorded only when at least
        // one bar arrived.
        _runtimeCoordinator.ApplyHistoricalRealtimeBars(ordered);
        ObserveHistoricalBars(ordered);
        if (ordered.Length > 0)
            await RecordDataCapabilityAsync(
                ordered[^1].InstrumentKey,
                BrokerFeedKind.Bars,
                ordered[^1].TimestampUtc,
                cancellationToken,
                true);

        var completedMessageResult = $"{instrumentLabel}: base100-backfill {request.Anchor.Id} completed with {requestedBars.Count} bars.";
        await _diagnostics.RecordAsync(
            new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = requestedBars.Count == 0 ? BrokerDiagnosticSeverity.Warning : BrokerDiagnosticSeverity.Info,
                Kind = BrokerDiagnosticKind.Request,
                Source = "base100-backfill",
                InstrumentKey = request.InstrumentKey,
                Message = completedMessageResult
            },
            cancellationToken);
        _runtimeCoordinator.Base100AnchorBackfillQueue.MarkCompleted(request);
        UpsertBase100Operation(request, BrokerOperationState.Succeeded, $"Completed with {requestedBars.Count} bars.");
    }
}
