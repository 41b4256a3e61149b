/*
 * Resolves the market-pulse index and futures instruments, re-resolves a watched instrument when
 * its price rule or trading schedule is stale, and loads archived realtime, historical and daily
 * bars for an instrument. The search and futures paths catch every failure except cancellation,
 * record a "market-pulse" diagnostic and return null. Contract refresh writes the broker's answer
 * back into the saved watchlist only when the stable key is unchanged. The realtime and historical
 * archive loaders walk whole market dates in the workspace default time zone and keep the newest
 * bars, while the daily loaders read a fixed window of recent dates per instrument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService
{
    /// <summary>
    /// Takes the first search result that fits the role, copies its primary exchange into Exchange
    /// when needed, and passes it to TryResolveMarketPulseSeedAsync; returns null when nothing
    /// fits.
    /// </summary>
    private async Task<ResolvedInstrument> TryResolveMarketPulseSearchAsync(string query, MarketPulseRole role, CancellationToken cancellationToken)
    {
        try
        {
            var results = await _broker.SearchAsync(query, cancellationToken);
            // MatchesMarketPulseRole accepts only Cac40 and DowJones, so for any other role this
            // search always returns null.
            var candidate = results.FirstOrDefault(instrument => MatchesMarketPulseRole(instrument, role));
            if (candidate is null)
            {
                return null;
            }

            var normalized = NormalizeMarketPulseSearchCandidate(candidate);
            return await TryResolveMarketPulseSeedAsync(normalized, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure in the search or the resolve is
            // logged at Trace severity and turned into null.
            await RecordMarketPulseDiagnosticAsync(role, $"Search fallback failed: {exception.Message}", BrokerDiagnosticSeverity.Trace, cancellationToken);
            return null;
        }
    }

    /// <summary>
    /// Both tests ignore case, so for DowJones a result with SecurityType "Ind" and Symbol "indu"
    /// matches, while a FUT result with Symbol "INDU" does not.
    /// </summary>
    private static bool MatchesMarketPulseRole(ResolvedInstrument instrument, MarketPulseRole role) => role switch
    {
        MarketPulseRole.Cac40 => instrument.SecurityType.Equals("IND", StringComparison.OrdinalIgnoreCase) && instrument.Symbol.Equals("CAC40", StringComparison.OrdinalIgnoreCase),
        MarketPulseRole.DowJones => instrument.SecurityType.Equals("IND", StringComparison.OrdinalIgnoreCase) && instrument.Symbol.Equals("INDU", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>
    /// An index result with no exchange (or the SMART the search mapper fills in) but a primary
    /// exchange gets the primary exchange copied into Exchange before it is resolved.
    /// </summary>
    private static ResolvedInstrument NormalizeMarketPulseSearchCandidate(ResolvedInstrument instrument)
        => instrument.SecurityType.Equals("IND", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(instrument.Exchange) || instrument.Exchange.Equals("SMART", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrWhiteSpace(instrument.PrimaryExchange)
            ? instrument with { Exchange = instrument.PrimaryExchange }
            : instrument;

    /// <summary>
    /// Builds a USD FUT seed, fetches its chain and keeps only contracts with the same symbol,
    /// exchange and USD currency; it prefers the contract whose ConId equals the CONTFUT
    /// resolution, otherwise the first kept contract.
    /// </summary>
    private async Task<ResolvedInstrument> TryResolveMarketPulseFutureAsync(string symbol, string exchange, CancellationToken cancellationToken)
    {
        try
        {
            // The seed is reused below with only SecurityType changed to CONTFUT, so both lookups
            // share symbol, exchange and currency.
            var seed = new ResolvedInstrument
            {
                Symbol = symbol,
                DisplaySymbol = symbol,
                SecurityType = "FUT",
                Exchange = exchange,
                Currency = "USD"
            };
            var futures = await _broker.FindFutureChainAsync(seed, cancellationToken);
            var candidates = futures.Where(instrument =>
                instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) &&
                instrument.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                instrument.Exchange.Equals(exchange, StringComparison.OrdinalIgnoreCase) &&
                instrument.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (candidates.Length == 0)
            {
                return null;
            }

            try
            {
                // This inner try means a failed continuous lookup only logs a Warning and still
                // falls back to candidates[0], while a failed chain fetch in the outer try returns
                // null.
                var reference = await _broker.ResolveAsync(seed with { SecurityType = "CONTFUT" }, cancellationToken);
                // A ConId of zero or less is treated as no usable reference and goes straight to
                // the fallback warning.
                if (reference.ConId > 0)
                {
                    var active = candidates.FirstOrDefault(candidate => candidate.ConId == reference.ConId);
                    if (active is not null)
                    {
                        // The role is chosen from the symbol: "GC" is logged as Gold and any other
                        // symbol as Oil.
                        await RecordMarketPulseDiagnosticAsync(
                            symbol == "GC" ? MarketPulseRole.Gold : MarketPulseRole.Oil,
                            $"Using {active.DisplaySymbol} ({active.StableKey}), the dated future identified by IB's continuous reference.",
                            BrokerDiagnosticSeverity.Info,
                            cancellationToken);
                        return active;
                    }
                }

                await RecordMarketPulseDiagnosticAsync(
                    symbol == "GC" ? MarketPulseRole.Gold : MarketPulseRole.Oil,
                    "No dated future matched IB's continuous reference; using the available futures chain.",
                    BrokerDiagnosticSeverity.Warning,
                    cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                await RecordMarketPulseDiagnosticAsync(
                    symbol == "GC" ? MarketPulseRole.Gold : MarketPulseRole.Oil,
                    $"Active futures reference unavailable: {exception.Message}",
                    BrokerDiagnosticSeverity.Warning,
                    cancellationToken);
            }

            // candidates[0] is the first match in the order the broker returned the chain; no
            // sorting by expiry is done here.
            return candidates[0];
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await RecordMarketPulseDiagnosticAsync(
                symbol == "GC" ? MarketPulseRole.Gold : MarketPulseRole.Oil,
                $"Futures chain unavailable: {exception.Message}",
                BrokerDiagnosticSeverity.Warning,
                cancellationToken);
            return null;
        }
    }

    /// <summary>
    /// Every event is a Request-kind diagnostic with source "market-pulse"; the enum name is the
    /// instrument key and the readable label prefixes the message, e.g. "EUR/USD: Futures chain
    /// unavailable: ...".
    /// </summary>
    private Task RecordMarketPulseDiagnosticAsync(MarketPulseRole role, string message, BrokerDiagnosticSeverity severity, CancellationToken cancellationToken)
        => _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = severity,
            Kind = BrokerDiagnosticKind.Request,
            Source = "market-pulse",
            InstrumentKey = role.ToString(),
            Message = $"{FormatMarketPulseRole(role)}: {message}"
        }, cancellationToken);

    /// <summary>
    /// Any role not listed falls back to its enum name.
    /// </summary>
    private static string FormatMarketPulseRole(MarketPulseRole role) => role switch
    {
        MarketPulseRole.Cac40 => "CAC 40",
        MarketPulseRole.DowJones => "Dow Jones",
        MarketPulseRole.EurUsd => "EUR/USD",
        MarketPulseRole.Oil => "Oil",
        MarketPulseRole.Gold => "Gold",
        MarketPulseRole.Bitcoin => "Bitcoin",
        _ => role.ToString()
    };

    /// <summary>
    /// Returns the instrument unchanged unless its schedule is stale or its price rule needs a
    /// retry; otherwise it re-resolves through the broker, and on a non-cancellation failure logs a
    /// Warning and returns the original.
    /// </summary>
    private async Task<ResolvedInstrument> RefreshContractDetailsIfNeededAsync(ResolvedInstrument instrument, CancellationToken cancellationToken)
    {
        // The && chain short-circuits, so TryAdd runs only for a ConId above zero with a missing,
        // invalid or other-exchange rule; TryAdd succeeds once per stable key, so a rule still bad
        // after that is not retried while the key stays in _priceRuleRefreshAttempts.
        var missingPriceRule = instrument.ConId > 0 &&
                               (instrument.PriceRule is null || !instrument.PriceRule.IsValid || !instrument.PriceRule.Exchange.Equals(instrument.Exchange, StringComparison.OrdinalIgnoreCase)) &&
                               _priceRuleRefreshAttempts.TryAdd(instrument.StableKey, 0);
        if (!NeedsContractScheduleRefresh(instrument, _timeProvider.GetUtcNow().ToUniversalTime()) && !missingPriceRule)
        {
            return instrument;
        }

        try
        {
            var resolved = await _broker.ResolveAsync(instrument, cancellationToken);
            // A resolution that comes back under another stable key is still returned but is not
            // written to the watchlist.
            if (resolved.StableKey.Equals(instrument.StableKey, StringComparison.OrdinalIgnoreCase))
            {
                await ReplaceWatchlistInstrumentAsync(instrument.StableKey, resolved, cancellationToken);
            }

            return resolved;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Request,
                Source = "contract-details",
                InstrumentKey = instrument.StableKey,
                Message = $"{instrument.DisplaySymbol}: unable to refresh contract details: {exception.Message}"
            }, cancellationToken);
            return instrument;
        }
    }

    /// <summary>
    /// An instrument without a ConId never needs a refresh, and one missing its time zone, trading
    /// hours or liquid hours always does. Otherwise today's date in the exchange zone, as yyyyMMdd,
    /// must appear in both hour strings; if it is absent from either one, the schedule counts as
    /// stale.
    /// </summary>
    private static bool NeedsContractScheduleRefresh(ResolvedInstrument instrument, DateTimeOffset nowUtc)
    {
        if (instrument.ConId <= 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(instrument.TimeZoneId) ||
            string.IsNullOrWhiteSpace(instrument.TradingHours) ||
            string.IsNullOrWhiteSpace(instrument.LiquidHours))
        {
            return true;
        }

        // Maps short zone names to tz database names before lookup; any other value, after Trim,
        // is passed on unchanged.
        var timeZoneId = instrument.TimeZoneId.Trim() switch
        {
            "EST" => "US/Eastern",
            "CST" => "US/Central",
            "MST" => "US/Mountain",
            "PST" => "US/Pacific",
            "MET" => "Europe/Paris",
            "GB-Eire" => "Europe/London",
            "Hongkong" => "Asia/Hong_Kong",
            "Japan" => "Asia/Tokyo",
            var value => value
        };
        TimeZoneInfo timeZone;
        try
        {
            // A zone id the system cannot find or load is treated as stale, so a refresh is
            // attempted instead of an exception escaping.
            timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            return true;
        }
        catch (InvalidTimeZoneException)
        {
            return true;
        }

        var marketDate = TimeZoneInfo.ConvertTime(nowUtc, timeZone).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        return !instrument.TradingHours.Contains(marketDate, StringComparison.Ordinal) ||
               !instrument.LiquidHours.Contains(marketDate, StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces every watchlist entry whose stable key matches, ignoring case, and saves only when
    /// at least one entry was replaced.
    /// </summary>
    private async Task ReplaceWatchlistInstrumentAsync(string originalInstrumentKey, ResolvedInstrument replacement, CancellationToken cancellationToken)
    {
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        var replaced = false;
        // ToArray runs the Select at once; without it the lambda would not have run yet, replaced
        // would still be false at the check, and nothing would be saved.
        var updated = watchlist.Select(instrument =>
        {
            if (!instrument.StableKey.Equals(originalInstrumentKey, StringComparison.OrdinalIgnoreCase))
            {
                return instrument;
            }

            replaced = true;
            return replacement;
        }).ToArray();

        if (replaced)
        {
            await _workspace.SaveWatchlistAsync(updated, cancellationToken);
        }
    }

    /// <summary>
    /// Keeps the feed of each capability the classifier marks for disabling, with each feed kind
    /// listed once.
    /// </summary>
    private static IReadOnlyList<BrokerFeedKind> BuildBrokerCapabilityDisabledOptionalFeeds(IReadOnlyList<BrokerFeedCapability> capabilities)
        => capabilities
            .Where(BrokerCapabilityClassifier.ShouldDisableOptionalFeed)
            .Select(capability => capability.Feed)
            .Distinct()
            .ToArray();

    /// <summary>
    /// Feeds disabled by broker capability are kept, and the user's preference switches add Tape
    /// and Depth; duplicates are removed.
    /// </summary>
    private static IReadOnlyList<BrokerFeedKind> BuildDisabledOptionalFeeds(QuotePreferences preferences, IReadOnlyList<BrokerFeedKind> brokerCapabilityDisabledFeeds)
    {
        // Copies into a new list so the caller's capability list is not changed by the Adds below.
        var disabled = brokerCapabilityDisabledFeeds.ToList();
        if (!preferences.Feeds.TransactionPrecisionEnabled)
        {
            disabled.Add(BrokerFeedKind.Tape);
        }

        if (!preferences.Feeds.DepthEnabled)
        {
            disabled.Add(BrokerFeedKind.Depth);
        }

        return disabled.Distinct().ToArray();
    }

    public Task<HistoricalRealtimeBarBackfillResult> BackfillHistoricalRealtimeBarsAsync(ResolvedInstrument instrument, HistoricalRealtimeBarBackfillRequest request, CancellationToken cancellationToken = default)
        => _broker.BackfillHistoricalRealtimeBarsAsync(instrument, request, cancellationToken);

    /// <summary>
    /// The public overload supplies the service's configured archive reader.
    /// </summary>
    public Task<IReadOnlyList<RealtimeBarSnapshot>> LoadArchivedRealtimeBarsAsync(ResolvedInstrument instrument, DateTimeOffset fromUtc, DateTimeOffset toUtc, int maxBars, CancellationToken cancellationToken = default)
        => LoadArchivedRealtimeBarsAsync(instrument, fromUtc, toUtc, maxBars, _marketDataArchiveReader, cancellationToken);

    /// <summary>
    /// Returns empty for a null reader or a maxBars of zero or less. Otherwise it reads every
    /// market date from the start date to the end date inclusive, keeps bars TradePricePolicy
    /// accepts, sorts them by timestamp and keeps the newest maxBars; e.g. five eligible bars with
    /// maxBars 3 return the last three.
    /// </summary>
    private async Task<IReadOnlyList<RealtimeBarSnapshot>> LoadArchivedRealtimeBarsAsync(ResolvedInstrument instrument, DateTimeOffset fromUtc, DateTimeOffset toUtc, int maxBars, IMarketDataArchiveReader reader, CancellationToken cancellationToken)
    {
        if (reader is null || maxBars <= 0)
        {
            return Array.Empty<RealtimeBarSnapshot>();
        }

        // Dates are taken in the workspace default zone, so a UTC range crossing local midnight
        // reads two dates; the UTC bounds are still passed on with each read.
        var timeZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
        var fromDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(fromUtc, timeZone).Date);
        var toDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(toUtc, timeZone).Date);
        var bars = new List<RealtimeBarSnapshot>();
        for (var marketDate = fromDate; marketDate <= toDate; marketDate = marketDate.AddDays(1))
        {
            await foreach (var bar in reader.ReadRealtimeBarsAsync(marketDate, instrument.StableKey, fromUtc, toUtc, cancellationToken))
            {
                if (TradePricePolicy.IsEligible(bar))
                {
                    bars.Add(bar);
                }
            }
        }

        return bars.OrderBy(bar => bar.TimestampUtc).TakeLast(maxBars).ToArray();
    }

    /// <summary>
    /// Works like the realtime loader but passes the bar size and applies no eligibility filter; a
    /// null reader argument falls back to the service's archive reader.
    /// </summary>
    private async Task<IReadOnlyList<HistoricalBarSnapshot>> LoadArchivedHistoricalBarsAsync(ResolvedInstrument instrument, DateTimeOffset fromUtc, DateTimeOffset toUtc, string barSize, int maxBars, CancellationToken cancellationToken, IMarketDataArchiveReader reader = null)
    {
        reader ??= _marketDataArchiveReader;
        if (reader is null || maxBars <= 0)
        {
            return Array.Empty<HistoricalBarSnapshot>();
        }

        var timeZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
        var fromDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(fromUtc, timeZone).Date);
        var toDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(toUtc, timeZone).Date);
        var bars = new List<HistoricalBarSnapshot>();
        for (var marketDate = fromDate; marketDate <= toDate; marketDate = marketDate.AddDays(1))
        {
            await foreach (var bar in reader.ReadHistoricalBarsAsync(marketDate, instrument.StableKey, barSize, fromUtc, toUtc, cancellationToken))
            {
                bars.Add(bar);
            }
        }

        return bars.OrderBy(bar => bar.TimestampUtc).TakeLast(maxBars).ToArray();
    }

    /// <summary>
    /// Reads each recent market date for the instrument and returns the newest 25 daily bars; with
    /// no reader it returns empty.
    /// </summary>
    private async Task<IReadOnlyList<DailyBarSnapshot>> LoadRecentDailyBarsForStartupAsync(ResolvedInstrument instrument, CancellationToken cancellationToken, IMarketDataArchiveReader reader = null)
    {
        reader ??= _marketDataArchiveReader;
        if (reader is null)
        {
            return Array.Empty<DailyBarSnapshot>();
        }

        var bars = new List<DailyBarSnapshot>();
        foreach (var date in RecentDailyDates(instrument))
        {
            await foreach (var bar in reader.ReadDailyBarsAsync(date, instrument.StableKey, null, null, cancellationToken))
            {
                bars.Add(bar);
            }
        }

        return RecentDailyBars(bars);
    }

    private IEnumerable<DateOnly> RecentDailyDates(ResolvedInstrument instrument)
    {
        // Falls back to UTC when the instrument's time zone cannot be resolved, so "today" is then
        // the UTC date.
        var timeZone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId) ?? TimeZoneInfo.Utc;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_timeProvider.GetUtcNow(), timeZone).Date);
        // Offset 0 is today, so the window is today plus the 34 days before it, newest first.
        for (var offset = 0; offset < 35; offset++)
        {
            yield return today.AddDays(-offset);
        }
    }

    /// <summary>
    /// Sorts by date and then timestamp so TakeLast(25) keeps the newest 25 bars, ties within a
    /// date ordered by time.
    /// </summary>
    private static IReadOnlyList<DailyBarSnapshot> RecentDailyBars(IEnumerable<DailyBarSnapshot> bars)
        => bars.OrderBy(bar => bar.Date).ThenBy(bar => bar.TimestampUtc).TakeLast(25).ToArray();

    /// <summary>
    /// Batch form of the daily load: instruments are grouped by stable key so duplicates share one
    /// date set, and each date, newest first, is read once for all keys that cover it. Lists are
    /// kept in read order and are not trimmed to 25 here; a null reader yields an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, List<DailyBarSnapshot>>> ReadRecentDailyBarsForStartupAsync(IReadOnlyList<ResolvedInstrument> instruments, IMarketDataArchiveReader reader, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, List<DailyBarSnapshot>>(StringComparer.OrdinalIgnoreCase);
        if (reader is null)
        {
            return result;
        }

        var dates = instruments
            .GroupBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => RecentDailyDates(group.First()).ToHashSet(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var date in dates.Values.SelectMany(set => set).Distinct().OrderDescending())
        {
            // Instruments in different time zones can have a different "today", so the set of keys
            // can change from one date to the next.
            var keys = dates.Where(pair => pair.Value.Contains(date)).Select(pair => pair.Key).ToArray();
            await foreach (var bar in reader.ReadDailyBarsForInstrumentsAsync(date, keys, cancellationToken))
            {
                // Bars are stored under the requested key spelling, and bars for keys not
                // requested on this date are skipped.
                var key = keys.FirstOrDefault(candidate => candidate.Equals(bar.InstrumentKey, StringComparison.OrdinalIgnoreCase));
                if (key is null)
                {
                    continue;
                }

                if (!result.TryGetValue(key, out var bars))
                {
                    result[key] = bars = new List<DailyBarSnapshot>();
                }

                bars.Add(bar);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs under _tradeDepthGate so it does not overlap other work holding the gate; the gate is
    /// released in finally, but if the broker unsubscribe throws, the runtime and plan updates
    /// after it are skipped.
    /// </summary>
    public async Task UnsubscribeAsync(string instrumentKey, CancellationToken cancellationToken = default)
    {
        await _tradeDepthGate.WaitAsync(cancellationToken);
        try
        {
            await _broker.UnsubscribeAsync(instrumentKey, cancellationToken);
            _runtime.MarkUnsubscribed(instrumentKey, "Unsubscribed.");
            // Removing the feed plan after the runtime is marked means the instrument keeps no
            // acquisition plan once unsubscribed.
            _acquisitionFeedPlans.TryRemove(instrumentKey, out _);
            var state = _runtime.GetState(instrumentKey);
            if (state is not null)
            {
                // The runtime context is recorded only when the runtime still has a state for this
                // key.
                await _broker.RecordRuntimeContextAsync(state.Instrument, false, cancellationToken, true);
            }
        }
        finally
        {
            _tradeDepthGate.Release();
        }
    }
}
