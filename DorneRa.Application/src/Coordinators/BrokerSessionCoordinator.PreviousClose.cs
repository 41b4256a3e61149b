/*
 * Confirms the previous session's primary-exchange closing price against the broker's tick CLOSE
 * for one instrument. It finds the nearest earlier session with a closing window, then accepts a
 * verified persisted daily bar, or closing-window bars that agree with the broker value, without
 * any download. Otherwise it requests historical TRADES ticks for that window. If the instrument,
 * market date and window are unchanged when the ticks arrive, it writes the confirmed price into
 * the daily bar, then observes and archives that bar. Each branch reports its outcome through
 * CloseNoticeAsync; true means the reference is confirmed or applied, false means it is retained
 * unconfirmed.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;
using DorneRa.Domain;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Text.Json;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// Owns public broker/session truth and coordinates validated market-data products.
/// UI or hosts may observe and submit accepted snapshots, but must not directly
/// mutate coordinator state or execute materialization, repair or defaulting policy.
/// </summary>
public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
    private async Task<bool> ConfirmPreviousCloseAsync(
        InstrumentRuntimeState state, DateOnly session, decimal brokerClose, int attempt, CancellationToken token)
    {
        var instrument = state.Instrument;
        DateOnly? date = null;
        // Walks back one day at a time from the day before the session, at most 35 days, and takes
        // the first candidate that still counts as the previous session and has a closing window.
        for (var candidate = session.AddDays(-1); session.DayNumber - candidate.DayNumber <= 35; candidate = candidate.AddDays(-1))
        {
            // Leaving the loop here leaves date null, so a gap in the previous-session calendar
            // ends the search instead of skipping to an earlier day.
            if (!PreviousSessionCloseResolver.IsPreviousSession(instrument, candidate, session)) break;
            if (PrimarySessionCloseResolver.ClosingWindow(instrument, candidate) is not null) { date = candidate; break; }
        }
        MarketSessionWindow? window;
        // Recomputes the window for the chosen date, so window is assigned whenever this test
        // fails and execution goes on.
        if (date is null || (window = PrimarySessionCloseResolver.ClosingWindow(instrument, date.Value)) is null)
        { await CloseNoticeAsync(state, session, date, brokerClose, null, null, null, "calendar-unavailable", "retain-reference", attempt, "Previous primary closing window unavailable; no download.", token); return false; }
        var persisted = state.DailyBars.LastOrDefault(day => day.Date == date.Value);
        var now = DateTimeOffset.UtcNow;
        // A verified persisted close wins over the tick CLOSE; a mismatch is only reported, and
        // the method still returns true.
        if (PrimarySessionCloseResolver.IsVerified(persisted, instrument, now))
        {
            if (persisted!.Close != brokerClose)
                await CloseNoticeAsync(state, session, date, brokerClose, persisted.Close, null, persisted.CloseEvidence, "contradiction", "retain-confirmed-reference", attempt, "Persisted primary closing evidence takes precedence over tick CLOSE.", token);
            return true;
        }
        // In-memory bars are kept only if they fall in the half-open window [StartUtc, EndUtc);
        // unlike archived bars, their close and volume are not checked.
        var evidenceBars = state.Bars.Where(bar => bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc < window.EndUtc).ToList();
        if (_marketDataArchiveReader is not null)
        {
            await foreach (var bar in _marketDataArchiveReader.ReadRealtimeBarsAsync(date.Value, instrument.StableKey, window.StartUtc, window.EndUtc, token))
                if (bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc < window.EndUtc && bar.Close > 0 && bar.Volume > 0) evidenceBars.Add(bar);
            // Historical 1-minute bars are read only when neither memory nor realtime archive gave
            // any bar, and only TRADES bars are converted into realtime snapshots.
            if (evidenceBars.Count == 0)
                await foreach (var bar in _marketDataArchiveReader.ReadHistoricalBarsAsync(
                    date.Value, instrument.StableKey, "1 min", window.StartUtc, window.EndUtc, token))
                    if (bar.TimestampUtc >= window.StartUtc && bar.TimestampUtc < window.EndUtc && bar.Close > 0 && bar.Volume > 0 &&
                        bar.WhatToShow.Equals("TRADES", StringComparison.OrdinalIgnoreCase))
                        evidenceBars.Add(new RealtimeBarSnapshot { InstrumentKey = bar.InstrumentKey, TimestampUtc = bar.TimestampUtc, Close = bar.Close, Volume = bar.Volume });
        }
        var latestEvidence = evidenceBars.OrderBy(bar => bar.TimestampUtc).LastOrDefault();
        var lastBarMatchesTickClose = latestEvidence is not null && latestEvidence.Close == brokerClose;
        // The latest window bar matches the tick CLOSE and no persisted close disagrees, so no
        // download is made.
        if (lastBarMatchesTickClose && (persisted is null || persisted.Close == brokerClose)) return true;
        // The outcome is evidence-missing only when there are no bars at all and no persisted
        // close disagrees; any disagreement is a contradiction.
        var outcome = latestEvidence is null && (persisted is null || persisted.Close == brokerClose) ? "evidence-missing" : "contradiction";
        await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, null, outcome, "request-primary-confirmation", attempt,
            "Daily/tick agreement alone cannot certify the primary closing reference.", token);
        await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, null, "confirmation-requested", "download-closing-trades", attempt,
            $"TRADES {instrument.PrimaryExchange}; {window.StartUtc:O}–{window.EndUtc:O}; useRTH=false; one page, maximum 1000 requested ticks.", token);
        // The 30-second timeout is linked to the caller's token, so either cancellation stops the
        // request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        HistoricalMarketDataBatch batch;
        try
        {
            try
            {
                batch = await _sessionClient.BackfillHistoricalTicksAsync(
                    instrument with { Exchange = instrument.PrimaryExchange }, new HistoricalTicksBackfillRequest
                { InstrumentKey = instrument.StableKey, EndTimestampUtc = window.EndUtc, WhatToShow = "TRADES", UseRegularTradingHours = false, IgnoreSize = false, TimeZoneId = instrument.TimeZoneId, Reason = "previous-close-confirmation" }, timeout.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // Cancellation raised only by the timeout is reported as confirmation-timeout;
                // caller cancellation was already rethrown by the filter above.
                await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, null, exception is OperationCanceledException ? "confirmation-timeout" : "confirmation-failed", "retain-reference", attempt, exception.Message, token);
                return false;
            }
        }
        finally
        {
            // The repair delay runs after success, failure and rethrown cancellation alike, so
            // every attempt is paced the same.
            await DelayHistoricalRepairRequestAsync(token);
        }
        var evidence = PrimarySessionCloseResolver.Confirm(instrument, window, batch.Trades, DateTimeOffset.UtcNow);
        if (evidence is null)
        {
            await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, null, "confirmation-inconclusive", "retain-reference", attempt,
                $"No unambiguous primary closing trades in the requested window ({batch.Trades.Count} ticks returned).", token); return false;
        }
        // State is read again because it may have changed during the awaits; a result is applied
        // only if the instrument is still subscribed, the market date is still this session and
        // the closing window is unchanged.
        var current = _runtimeCoordinator.GetState(instrument.StableKey);
        if (current is null || !current.IsSubscribed || MarketAnalysisService.MarketDate(instrument, DateTimeOffset.UtcNow) != session ||
            PrimarySessionCloseResolver.ClosingWindow(current.Instrument, date.Value) != window)
        {
            await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, evidence, "confirmation-discarded", "retain-reference", attempt,
                "Instrument inactive, market date or closing calendar changed during confirmation; result not applied.", token, null, state.Quote?.PreviousClose); return false;
        }
        var latest = current.DailyBars.LastOrDefault(day => day.Date == date.Value);
        // Keeps the latest bar's other fields and replaces only Close and CloseEvidence; with no
        // bar for that date, a new one is stamped with the confirming trade's time.
        var corrected = (latest ?? new DailyBarSnapshot { InstrumentKey = instrument.StableKey, Date = date.Value, TimestampUtc = evidence.TradeTimestampUtc }) with { Close = evidence.Price, CloseEvidence = evidence };
        _runtimeCoordinator.ApplyDailyBar(corrected, false, false);
        ObserveDailyBars(new SingleItemList<DailyBarSnapshot>(corrected), false);
        await ArchiveMarketDataAsync(() => _marketDataArchive!.AppendDailyBarAsync(corrected, token), instrument.StableKey, "previous-close-confirmation", token);
        // The action is confirmed-reference when the tick CLOSE equals the confirmed price and
        // replace-reference otherwise; true is returned in both cases.
        await CloseNoticeAsync(state, session, date, brokerClose, persisted?.Close, latestEvidence, evidence, "confirmation-completed", brokerClose == evidence.Price ? "confirmed-reference" : "replace-reference", attempt,
            $"Primary closing reference {evidence.Price.ToString(CultureInfo.InvariantCulture)}; {evidence.TradeCount} final-second trades. Quote Last is unchanged.", token); return true;
    }
}
