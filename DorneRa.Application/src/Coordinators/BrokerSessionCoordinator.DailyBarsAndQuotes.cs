/*
 * Partial of the broker session coordinator that handles three jobs: backfilling a daily bar,
 * ingesting quotes, and publishing instrument context. A backfill asks the session client for bars
 * and picks the daily bar from them. Each confirmed close candidate from the same bars is then
 * passed through close verification, the archive, the runtime and observers, and the result is
 * recorded as diagnostics and an operation state. A quote is applied to the runtime, and a close
 * notice is raised when the broker's previous close changes within one market date; the quote then
 * goes to the observer, the archive and capability tracking. All three paths share
 * `_runtimeCoordinator`, `_marketDataArchive` and `MarketObserver`, and quote ingestion also keeps
 * the last previous-close quote per instrument in `_previousCloseInputs`.
 */
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Each outcome ends with `UpsertDailyBarOperation`: Skipped when the instrument is not in
    /// runtime, Failed when no daily bar is chosen, Succeeded otherwise.
    /// </summary>
    public async Task RequestDailyBarBackfillAsync(DailyBarBackfillRequest request, CancellationToken cancellationToken)
    {
        var runtime = _runtimeCoordinator.GetState(request.InstrumentKey);
        // With no runtime state the broker is never called, so an instrument removed from runtime
        // after being queued just ends as Skipped.
        if (runtime is null)
        {
            UpsertDailyBarOperation(request, BrokerOperationState.Skipped, "Instrument is not in runtime.");
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Request,
                Source = "daily-bar-backfill",
                InstrumentKey = request.InstrumentKey,
                Message = $"{request.InstrumentKey}: daily-bar-backfill skipped because the instrument is not in runtime.",
            }, cancellationToken);
            return;
        }

        var label = ResolveInstrumentLabel(runtime.Instrument);
        var historicalRequest = request.ToHistoricalRequest();
        await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = BrokerDiagnosticSeverity.Info,
            Kind = BrokerDiagnosticKind.Request,
            Source = "daily-bar-backfill",
            InstrumentKey = request.InstrumentKey,
            Message = $"{label}: daily-bar-backfill request daily bar for {request.Date:yyyy-MM-dd}.",
        }, cancellationToken);

        // This one broker reply feeds both the daily-bar choice and the close-candidate loop
        // below.
        var bars = await _sessionClient.BackfillHistoricalRealtimeBarsAsync(runtime.Instrument, historicalRequest, cancellationToken);
        var daily = SelectDailyBar(bars, request);
        // This returns before the loop, so when no daily bar is chosen the close candidates in
        // `bars` are not retained either.
        if (daily is null)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Request,
                Source = "daily-bar-backfill",
                InstrumentKey = request.InstrumentKey,
                Message = $"{label}: No daily bar returned.",
            }, cancellationToken);
            UpsertDailyBarOperation(request, BrokerOperationState.Failed, "No daily bar returned.");
            return;
        }

        // `dailySnapshot` is only used for the summary text; runtime and archive get the verified
        // bars from the loop instead.
        var dailySnapshot = ToDailyBar(daily, request.TimeZoneId);
        // Candidates are sorted oldest first so earlier sessions are retained and applied before
        // later ones. Each one is verified, then archived, then applied to runtime, then observed,
        // in that order.
        foreach (var intradayClose in bars
            .Where(IsConfirmedOfficialCloseCandidate)
            .OrderBy(static bar => bar.TimestampUtc))
        {
            var historicalDay = await RetainVerifiedCloseAsync(
                ToDailyBar(intradayClose, request.TimeZoneId),
                cancellationToken,
                request.PreserveObservedPreviousClose);
            await ArchiveMarketDataAsync(
                () => _marketDataArchive!.AppendDailyBarAsync(historicalDay, cancellationToken),
                historicalDay.InstrumentKey,
                "daily-bar-backfill",
                cancellationToken);
            _runtimeCoordinator.ApplyDailyBar(historicalDay, false, request.PreserveObservedPreviousClose);
            ObserveDailyBars(new[] { historicalDay }, request.PreserveObservedPreviousClose);
        }

        // State is read again after the loop so the summary shows whether the bar now kept for
        // `request.Date` has close evidence.
        var runtimeAfter = _runtimeCoordinator.GetState(request.InstrumentKey);
        var retainedDaily = runtimeAfter?.DailyBars.FirstOrDefault(bar => bar.Date == request.Date);
        // There are three outcomes. With no evidence and preservation on, only the range is
        // reported (e.g. Low 99.5, High 101.2). With no evidence and preservation off, the
        // snapshot close is reported. With evidence, the retained close is reported instead.
        var summary = retainedDaily?.CloseEvidence is null
            ? request.PreserveObservedPreviousClose
                ? $"Previous session range {dailySnapshot.Low}–{dailySnapshot.High} from daily bar {dailySnapshot.Date:yyyy-MM-dd}; observed close retained."
                : $"Previous close {dailySnapshot.Close} from daily bar {dailySnapshot.Date:yyyy-MM-dd}."
            : $"Previous close {retainedDaily.Close} from confirmed primary closing trades {retainedDaily.Date:yyyy-MM-dd}; daily range refreshed.";
        await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = BrokerDiagnosticSeverity.Info,
            Kind = BrokerDiagnosticKind.Request,
            Source = "daily-bar-backfill",
            InstrumentKey = request.InstrumentKey,
            Message = $"{label}: {summary}",
        }, cancellationToken);
        UpsertDailyBarOperation(request, BrokerOperationState.Succeeded, summary);
    }

    /// <summary>
    /// `ingress` only changes the replay timestamp; without it the current time is used.
    /// </summary>
    public async Task IngestQuoteAsync(QuoteTick quote, CancellationToken cancellationToken, MarketIngressStamp? ingress = null)
    {
        QuoteTick? previousObserved = null;
        InstrumentRuntimeState? previousStateBeforeQuote = null;
        // Tracking is limited to quotes that are not future-stamped and have a positive
        // `PreviousClose`. A quote with `PreviousClose` null or 0 leaves `previousObserved` null,
        // so it can never raise a close notice.
        if (quote.TimestampUtc <= DateTimeOffset.UtcNow && quote.PreviousClose is > 0)
        {
            var stateBeforeQuote = _runtimeCoordinator.GetState(quote.InstrumentKey);
            if (stateBeforeQuote is not null && PrimarySessionCloseResolver.Supports(stateBeforeQuote.Instrument))
            {
                previousStateBeforeQuote = stateBeforeQuote;
                // The earlier input is read before it is overwritten, so the comparison below uses
                // the prior broker value and not this quote.
                previousObserved = _previousCloseInputs.GetValueOrDefault(quote.InstrumentKey);
                _previousCloseInputs[quote.InstrumentKey] = quote;
            }
        }

        // `FeedState` is captured before `ApplyQuote` so that a value the quote did not carry can
        // be filled from runtime state at the end.
        var feedState = quote.FeedState;
        _runtimeCoordinator.ApplyQuote(quote);
        // The notice needs three things: an earlier positive reference, a value that differs from
        // the new one, and an instrument still in runtime after the quote is applied.
        if (previousObserved?.PreviousClose is > 0 &&
            previousObserved.PreviousClose != quote.PreviousClose &&
            _runtimeCoordinator.GetState(quote.InstrumentKey) is { } closeState)
        {
            var quoteSession = MarketAnalysisService.MarketDate(closeState.Instrument, quote.TimestampUtc);
            // A change across market dates is an ordinary session roll and is ignored. A change
            // within one date counts as a revision: for example, 100 then 101 on the same date
            // raises a notice.
            if (MarketAnalysisService.MarketDate(closeState.Instrument, previousObserved.TimestampUtc) == quoteSession)
            {
                // The most recent daily bar before the quote's session date among those returned
                // by `DailyBars` serves as the pinned reference date.
                var pinnedDate = closeState.DailyBars
                    .Where(bar => bar.Date < quoteSession)
                    .LastOrDefault()
                    ?.Date;
                // `previousStateBeforeQuote` is set in the same block as `previousObserved`, so it
                // is not null here. The decision label depends on whether the runtime adopted the
                // new broker value as its effective `PreviousClose`.
                await CloseNoticeAsync(
                    previousStateBeforeQuote!,
                    quoteSession,
                    pinnedDate,
                    quote.PreviousClose!.Value,
                    closeState.DailyBars.Where(bar => bar.Date < quoteSession).LastOrDefault()?.Close,
                    null,
                    null,
                    "broker-reference-changed",
                    closeState.Quote?.PreviousClose == quote.PreviousClose ? "accept-broker-reference" : "retain-pinned-reference",
                    attempt: 0,
                    System.FormattableString.Invariant($"Broker tick CLOSE changed from {previousObserved.PreviousClose} to {quote.PreviousClose}; effective reference={closeState.Quote?.PreviousClose}."),
                    cancellationToken,
                    previousObserved.PreviousClose,
                    closeState.Quote?.PreviousClose);
            }
        }

        // A quote that arrived without a feed state takes the runtime's current quote status state
        // before it is observed and archived.
        quote = quote with { FeedState = feedState ?? _runtimeCoordinator.GetState(quote.InstrumentKey)?.QuoteStatus.State };
        MarketObserver?.Invoke(new ReplayEvent
        {
            Kind = ReplayEventKind.Quote,
            AvailableAtUtc = ingress?.ReceivedAtUtc ?? DateTimeOffset.UtcNow,
            InstrumentKey = quote.InstrumentKey,
            Quote = quote,
        });
        await ArchiveMarketDataAsync(
            () => _marketDataArchive!.AppendQuoteAsync(quote, cancellationToken),
            quote.InstrumentKey,
            "quote",
            cancellationToken);
        // Capability tracking is stamped with the quote's own timestamp, not the time it was
        // received.
        QueueDataCapabilityRecord(quote.InstrumentKey, BrokerFeedKind.Quote, quote.TimestampUtc, cancellationToken);
    }

    /// <summary>
    /// Publishes instrument context to replay observers and to the archive, when one is configured.
    /// History is only included when requested and the instrument exists in runtime. Every call
    /// writes the context, so a forced write (a caller republishing what it just changed) needs no
    /// branch of its own.
    /// </summary>
    public async Task RecordRuntimeContextAsync(ResolvedInstrument instrument, bool includeHistory = false, CancellationToken cancellationToken = default, bool isPresent = true, bool force = false, bool forceDailyBenchmarkReload = false)
    {
        // `runtime` may be null. The definition and the archive registration then fall back to
        // preferences holding only the key, a non-system flag and no runtime status.
        var runtime = _runtimeCoordinator.GetState(instrument.StableKey);
        MarketObserver?.Invoke(new ReplayEvent
        {
            Kind = ReplayEventKind.Instrument,
            AvailableAtUtc = DateTimeOffset.UtcNow,
            InstrumentKey = instrument.StableKey,
            IsContext = true,
            Definition = new ReplayInstrument(
                instrument,
                runtime?.Preferences ?? new QuotePreferences { InstrumentKey = instrument.StableKey },
                _runtimeCoordinator.GetBenchmarks(),
                runtime?.IsSystemInstrument ?? false,
                runtime is null ? null : ReplayRuntimeStatus.Capture(runtime, isPresent)),
        });
        // History is observed with intraday bars first and daily bars second.
        if (includeHistory && runtime is not null)
        {
            ObserveHistoricalBars(runtime.Bars);
        }

        if (includeHistory && runtime is not null)
        {
            // Context daily bars are always observed with the previous-close preservation flag
            // set.
            ObserveDailyBars(runtime.DailyBars, true);
        }

        // Archive registration, and appending runtime context when history is requested, happen
        // only when an archive is configured; replay observers were notified above either way.
        if (_marketDataArchive is not null)
        {
            await _marketDataArchive.RegisterInstrumentAsync(
                instrument,
                runtime?.Preferences ?? new QuotePreferences { InstrumentKey = instrument.StableKey },
                cancellationToken,
                _runtimeCoordinator.GetBenchmarks(),
                runtime?.IsSystemInstrument ?? false,
                runtime is null ? null : ReplayRuntimeStatus.Capture(runtime, isPresent));
            if (includeHistory && runtime is not null)
            {
                await _marketDataArchive.AppendRuntimeContextAsync(runtime, cancellationToken);
            }
        }

        // Resolution is recorded after archiving, whether or not an archive exists.
        await RecordInstrumentResolvedAsync(instrument, false, cancellationToken, isPresent);

        // Keys that are null or not in runtime are skipped.
        if (forceDailyBenchmarkReload && runtime is not null)
        {
            // The daily bars of the instrument and of its daily benchmark are queued again; the
            // historical-repair pump loads them while connected. As for a range-only backfill, a
            // broker previous close is kept.
            foreach (var key in new[] { instrument.StableKey, runtime.Preferences.DailyBenchmarkInstrumentKey })
                if (key is not null && _runtimeCoordinator.GetState(key) is { } keyState)
                    _runtimeCoordinator.DailyBarBackfillQueue.TryEnqueue(DailyBarBackfillRequest.Create(key, DateTimeOffset.UtcNow,
                        MarketSessionResolver.ResolveTimeZone(keyState.Instrument.TimeZoneId)?.Id, _runtimeCoordinator.Base100AnchorBackfillQueue.Options)
                        with { PreserveObservedPreviousClose = keyState.Quote?.PreviousClose is > 0 });
        }
    }
}
