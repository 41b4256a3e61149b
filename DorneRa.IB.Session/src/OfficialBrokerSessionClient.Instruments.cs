/*
 * Searches for, resolves and expands broker instruments through the session transport, and
 * converts historical bar and quote data into domain snapshots. SearchAsync merges the transport's
 * symbol matches with futures found through lookup hints, then drops invalid, expired and
 * duplicate entries and puts futures first. ResolveAsync demands exactly one contract and then
 * tries to attach a market price rule, falling back to the bare instrument with a warning if that
 * fails. FindFutureChainAsync lists every dated future matching a seed contract, ordered by
 * expiry. The shared expiry parsers decide which futures count as expired and how they sort.
 */
using IBApi;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.IB.Transport.Official;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient :
    IBrokerSessionClient,
    IAsyncDisposable,
    IBrokerPortfolioClient,
    IBrokerTradingClient,
    IBrokerOrderClient,
    IOrderedBrokerMarketClient,
    IMarketCaptureHealthProvider
{
    public async Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        EnsureConnectedForOperation("search");

        // Trim runs before any transport call, so a null query throws here; the trimmed text feeds
        // both the symbol search and the futures lookup.
        var normalizedQuery = query.Trim();
        var symbolSamples = await _transport.SearchAsync(normalizedQuery, cancellationToken).ConfigureAwait(false);
        // Expiry checks compare against the UTC calendar date from the injected time provider, so
        // a future expiring today still counts as current.
        var today = _timeProvider.GetUtcNow().UtcDateTime.Date;
        var universalInstruments = symbolSamples
            .Select(OfficialIbContractMapper.ToInstrument);
        var futureContracts = await SearchFutureContractsAsync(
                normalizedQuery,
                symbolSamples,
                cancellationToken)
            .ConfigureAwait(false);

        // Instruments need a positive ConId and non-blank symbols. Duplicates by StableKey keep
        // the first entry, and symbol matches come before futures in the Concat, so a symbol match
        // wins. Futures sort ahead of everything else, dated ones before undated ones, then by
        // text fields.
        return universalInstruments
            .Concat(futureContracts)
            .Where(instrument =>
                instrument.ConId > 0 &&
                !string.IsNullOrWhiteSpace(instrument.Symbol) &&
                !string.IsNullOrWhiteSpace(instrument.DisplaySymbol))
            .Where(instrument => !IsExpiredFuture(instrument, today))
            .GroupBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(instrument => IsFuture(instrument) ? 0 : 1)
            .ThenBy(instrument => CurrentFutureSortKey(instrument, today))
            .ThenBy(instrument => instrument.Symbol, StringComparer.OrdinalIgnoreCase)
            .ThenBy(instrument => instrument.SecurityType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(instrument => instrument.LastTradeDateOrContractMonth, StringComparer.OrdinalIgnoreCase)
            .ThenBy(instrument => instrument.DisplaySymbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<ResolvedInstrument> ResolveAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken = default)
    {
        EnsureConnectedForOperation("resolve contracts");

        var contracts = await _transport.ResolveManyAsync(
                OfficialIbContractMapper.ToContract(instrument),
                cancellationToken)
            .ConfigureAwait(false);
        // Zero and several matches both fail: the universe needs one unambiguous contract, hence
        // the message asking for exchange, currency and month.
        if (contracts.Count != 1)
        {
            throw new InvalidOperationException(
                $"{instrument.DisplaySymbol}: expected one IB contract, received {contracts.Count}. Specify the exchange, currency and contract month before applying this universe.");
        }

        var resolved = OfficialIbContractMapper.ToInstrument(contracts[0]);
        // Without a market rule id there is nothing more to request, and the instrument is
        // returned without a PriceRule.
        var marketRuleId = OfficialIbContractMapper.MarketRuleIdForRoutingExchange(contracts[0]);
        if (marketRuleId is null)
            return resolved;

        try
        {
            var increments = await _transport
                .RequestMarketRuleAsync(marketRuleId.Value, cancellationToken)
                .ConfigureAwait(false);
            // Each increment's low edge and step are converted through StableNumerics.ToDecimal,
            // keeping the transport's order.
            var priceRule = new ContractPriceRule(
                marketRuleId.Value,
                resolved.Exchange,
                [
                    .. increments.Select(item => new ContractPriceIncrement(
                        StableNumerics.ToDecimal(item.LowEdge),
                        StableNumerics.ToDecimal(item.Increment)))
                ]);
            // An invalid rule is thrown into the catch below, so it gets the same fallback as a
            // failed request.
            if (!priceRule.IsValid)
                throw new InvalidDataException("IB returned an invalid or incomplete market rule.");

            // The with-expression returns a copy; all other resolved fields stay as mapped.
            return resolved with { PriceRule = priceRule };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and still propagates. Any other failure
            // becomes a warning event, and TryWrite does not wait on the channel.
            _diagnostics.Writer.TryWrite(new IBrokerDiagnosticsEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Severity = BrokerDiagnosticSeverity.Warning,
                Kind = BrokerDiagnosticKind.Request,
                Source = "market-rule",
                InstrumentKey = resolved.StableKey,
                Message = $"{resolved.DisplaySymbol}: IB market rule {marketRuleId} unavailable; only the smallest MinTick is known: {exception.Message}"
            });
            // The caller still gets a usable instrument, just without the per-price-range
            // increments.
            return resolved;
        }
    }

    public async Task<IReadOnlyList<ResolvedInstrument>> FindFutureChainAsync(
        ResolvedInstrument seed,
        CancellationToken cancellationToken = default)
    {
        EnsureConnectedForOperation("resolve futures chain");

        // Only futures have a chain; any other security type yields an empty list, though the
        // connection check above still runs.
        if (!seed.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase))
            return [];

        var symbol = ResolveFutureChainSymbol(seed);
        // A blank exchange falls back to SMART; otherwise it is trimmed and upper-cased for the
        // request.
        var exchange = string.IsNullOrWhiteSpace(seed.Exchange) ? "SMART" : seed.Exchange.Trim().ToUpperInvariant();
        var currency = string.IsNullOrWhiteSpace(seed.Currency)
            ? ResolveDefaultFutureCurrency(symbol)
            : seed.Currency.Trim().ToUpperInvariant();

        // A blank multiplier is sent as null so the request is not narrowed by it; the seed filter
        // below applies the remaining constraints.
        var contracts = await _transport.ResolveManyAsync(new Contract
        {
            Symbol = symbol,
            SecType = "FUT",
            Exchange = exchange,
            Currency = currency,
            Multiplier = string.IsNullOrWhiteSpace(seed.Multiplier) ? null : seed.Multiplier.Trim()
        }, cancellationToken).ConfigureAwait(false);

        // Results are kept only if they are futures that match the seed and have a parseable
        // expiry. They are de-duplicated by StableKey and ordered by expiry date, then by display
        // name.
        return contracts
            .Select(OfficialIbContractMapper.ToInstrument)
            .Where(instrument => instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase))
            .Where(instrument => MatchesFutureChainSeed(instrument, seed))
            .Where(instrument => TryResolveFutureExpiryDate(instrument, out _))
            .GroupBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(instrument => TryResolveFutureExpiryDate(instrument, out var expiry) ? expiry : DateTime.MaxValue)
            .ThenBy(instrument => instrument.DisplaySymbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private async Task<IReadOnlyList<ResolvedInstrument>> SearchFutureContractsAsync(
        string query,
        IReadOnlyList<ContractDescription> symbolSamples,
        CancellationToken cancellationToken)
    {
        // A blank query gives no futures and makes no transport calls.
        if (string.IsNullOrWhiteSpace(query)) return [];

        // Hints are materialized once so the emptiness check and the loop share one enumeration of
        // the lazy iterator.
        var hints = ResolveFutureLookupHints(query, symbolSamples).ToArray();
        if (hints.Length == 0) return [];

        List<ResolvedInstrument> futures = [];
        foreach (var hint in hints)
        {
            // Requests run one after another, so cancellation is checked before each hint rather
            // than only inside the transport.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // A hint may replace the symbol; otherwise the upper-cased query is sent.
                var contracts = await _transport.ResolveManyAsync(new Contract
                {
                    Symbol = hint.SymbolOverride ?? query.Trim().ToUpperInvariant(),
                    SecType = "FUT",
                    Exchange = hint.Exchange,
                    Currency = hint.Currency
                }, cancellationToken).ConfigureAwait(false);

                // Contracts of another type, or ones failing the hint's trading class and
                // multiplier filter, are discarded.
                futures.AddRange(contracts
                    .Select(OfficialIbContractMapper.ToInstrument)
                    .Where(instrument => instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase))
                    .Where(instrument => MatchesFutureLookupHint(instrument, hint)));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failure on one hint is logged and the loop continues, so other exchanges can
                // still contribute results.
                _diagnostics.Writer.TryWrite(new IBrokerDiagnosticsEvent
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Severity = BrokerDiagnosticSeverity.Warning,
                    Kind = BrokerDiagnosticKind.Request,
                    Source = "future-search",
                    Message = $"Unable to resolve futures for {query} on {hint.Exchange}: {exception.Message}"
                });
            }
        }

        var today = _timeProvider.GetUtcNow().UtcDateTime.Date;
        // Results are de-duplicated, stripped of expired contracts and sorted with current futures
        // first. Take(24) then caps the list after sorting, so the nearest expiries are the ones
        // kept.
        return futures
            .GroupBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Where(instrument => !IsExpiredFuture(instrument, today))
            .OrderBy(instrument => CurrentFutureSortKey(instrument, today))
            .ThenBy(instrument => instrument.LastTradeDateOrContractMonth, StringComparer.OrdinalIgnoreCase)
            .ThenBy(instrument => instrument.DisplaySymbol, StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToArray();
    }

    private static bool IsFuture(ResolvedInstrument instrument)
        => instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A future whose expiry cannot be parsed is never treated as expired and stays in results.
    /// </summary>
    private static bool IsExpiredFuture(ResolvedInstrument instrument, DateTime today)
        => IsFuture(instrument)
           && TryResolveFutureExpiryDate(instrument, out var expiryDate)
           && expiryDate < today;

    /// <summary>
    /// Three tiers: 0 for a future expiring today or later, 1 for a future with no parseable expiry
    /// or an expired one, 2 for anything that is not a future.
    /// </summary>
    private static int CurrentFutureSortKey(ResolvedInstrument instrument, DateTime today)
    {
        if (!IsFuture(instrument)) return 2;
        if (!TryResolveFutureExpiryDate(instrument, out var expiryDate)) return 1;
        return expiryDate >= today ? 0 : 1;
    }

    /// <summary>
    /// Sources are tried in order: RealExpirationDate, then LastTradeDateOrContractMonth, then
    /// ContractMonth. The first one that parses wins.
    /// </summary>
    private static bool TryResolveFutureExpiryDate(ResolvedInstrument instrument, out DateTime expiryDate)
    {
        if (TryParseIbDate(instrument.RealExpirationDate, out expiryDate)
            || TryParseIbDate(instrument.LastTradeDateOrContractMonth, out expiryDate)
            || TryParseIbMonth(instrument.ContractMonth, out expiryDate))
        {
            return true;
        }

        expiryDate = default;
        return false;
    }

    /// <summary>
    /// Only the first eight characters are parsed, so a trailing time or zone is ignored. A value
    /// that is only a year and month falls back to the month parser.
    /// </summary>
    private static bool TryParseIbDate(string value, out DateTime date)
    {
        var trimmed = value.Trim();
        if (trimmed.Length >= 8
            && DateTime.TryParseExact(
                trimmed[..8],
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date))
        {
            return true;
        }

        return TryParseIbMonth(trimmed, out date);
    }

    /// <summary>
    /// A six-character year-month prefix maps to the last day of that month; a February value in a
    /// leap year gives the 29th.
    /// </summary>
    private static bool TryParseIbMonth(string value, out DateTime date)
    {
        var trimmed = value.Trim();
        if (trimmed.Length >= 6
            && DateTime.TryParseExact(
                trimmed[..6],
                "yyyyMM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var firstDay))
        {
            date = new DateTime(firstDay.Year, firstDay.Month, DateTime.DaysInMonth(firstDay.Year, firstDay.Month));
            return true;
        }

        date = default;
        return false;
    }

    /// <summary>
    /// Hints come first from the FutureLookupHints table entry for the query, then from symbol
    /// samples. A symbol:exchange:currency key in the seen set stops the same lookup being sent
    /// twice.
    /// </summary>
    private static IEnumerable<FutureLookupHint> ResolveFutureLookupHints(
        string query,
        IReadOnlyList<ContractDescription> symbolSamples)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        if (FutureLookupHints.TryGetValue(query, out var hints))
        {
            foreach (var hint in hints)
            {
                if (seen.Add($"{hint.SymbolOverride ?? query}:{hint.Exchange}:{hint.Currency}"))
                    yield return hint;
            }
        }

        foreach (var sample in symbolSamples)
        {
            var contract = sample.Contract;
            // Only samples whose symbol equals the query, ignoring case, are considered.
            if (contract is null || !string.Equals(contract.Symbol, query, StringComparison.OrdinalIgnoreCase))
                continue;

            // A null derivative list yields null, which fails the != true test, so the sample is
            // skipped.
            if (sample.DerivativeSecTypes?.Any(type => type.Equals("FUT", StringComparison.OrdinalIgnoreCase)) != true)
                continue;

            // The primary exchange is preferred over the listed exchange; if both are blank the
            // sample is skipped below.
            var exchange = !string.IsNullOrWhiteSpace(contract.PrimaryExch)
                ? contract.PrimaryExch.Trim().ToUpperInvariant()
                : string.IsNullOrWhiteSpace(contract.Exchange) ? string.Empty : contract.Exchange.Trim().ToUpperInvariant();
            var currency = string.IsNullOrWhiteSpace(contract.Currency)
                ? ResolveDefaultFutureCurrency(query)
                : contract.Currency.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(exchange))
                continue;

            // A derived hint carries only the exchange and currency, and its other arguments are
            // null.
            if (seen.Add($"{query}:{exchange}:{currency}"))
                yield return new FutureLookupHint(exchange, currency, null, null, null);
        }
    }

    /// <summary>
    /// FCE defaults to EUR; every other symbol defaults to USD.
    /// </summary>
    private static string ResolveDefaultFutureCurrency(string query)
        => query.Equals("FCE", StringComparison.OrdinalIgnoreCase) ? "EUR" : "USD";

    /// <summary>
    /// A blank trading class or multiplier on the hint imposes no constraint; otherwise the
    /// instrument must match it, ignoring case.
    /// </summary>
    private static bool MatchesFutureLookupHint(ResolvedInstrument instrument, FutureLookupHint hint)
        => (string.IsNullOrWhiteSpace(hint.TradingClass) || instrument.TradingClass.Equals(hint.TradingClass, StringComparison.OrdinalIgnoreCase))
           && (string.IsNullOrWhiteSpace(hint.Multiplier) || instrument.Multiplier.Equals(hint.Multiplier, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The FCE trading class on MONEP is looked up under CAC40. Otherwise the symbol is used,
    /// falling back to the display symbol, upper-cased.
    /// </summary>
    private static string ResolveFutureChainSymbol(ResolvedInstrument seed)
    {
        if (seed.TradingClass.Equals("FCE", StringComparison.OrdinalIgnoreCase)
            && seed.Exchange.Equals("MONEP", StringComparison.OrdinalIgnoreCase))
        {
            return "CAC40";
        }

        if (!string.IsNullOrWhiteSpace(seed.Symbol))
            return seed.Symbol.Trim().ToUpperInvariant();

        return seed.DisplaySymbol.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Each non-blank seed field among trading class, multiplier and currency must match, ignoring
    /// case. The exchange is not compared.
    /// </summary>
    private static bool MatchesFutureChainSeed(ResolvedInstrument instrument, ResolvedInstrument seed)
    {
        if (!string.IsNullOrWhiteSpace(seed.TradingClass)
            && !instrument.TradingClass.Equals(seed.TradingClass, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(seed.Multiplier)
            && !instrument.Multiplier.Equals(seed.Multiplier, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(seed.Currency)
            && !instrument.Currency.Equals(seed.Currency, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static string FormatHistoricalEndDateTime(HistoricalRealtimeBarBackfillRequest request)
        => FormatHistoricalEndDateTime(request.EndTimestampUtc, request.TimeZoneId);

    private static string FormatHistoricalTicksEndDateTime(HistoricalTicksBackfillRequest request)
        => FormatHistoricalEndDateTime(request.EndTimestampUtc, request.TimeZoneId);

    /// <summary>
    /// A blank zone means UTC. An unresolvable zone also falls back to UTC and changes the label,
    /// so the label always names the zone used. Fourteen-thirty UTC with zone UTC formats as
    /// "yyyyMMdd 14:30:00 UTC".
    /// </summary>
    private static string FormatHistoricalEndDateTime(DateTimeOffset endTimestampUtc, string timeZoneId)
    {
        var normalizedTimeZoneId = string.IsNullOrWhiteSpace(timeZoneId) ? "UTC" : timeZoneId.Trim();
        var timeZone = MarketSessionResolver.ResolveTimeZone(normalizedTimeZoneId);
        if (timeZone is null)
        {
            normalizedTimeZoneId = "UTC";
            timeZone = TimeZoneInfo.Utc;
        }

        var endLocal = TimeZoneInfo.ConvertTime(endTimestampUtc.ToUniversalTime(), timeZone);
        return $"{endLocal:yyyyMMdd HH:mm:ss} {normalizedTimeZoneId}";
    }

    /// <summary>
    /// Last is the mid when both sides are positive, otherwise the larger side. For example, bid 0
    /// and ask 10.5 give 10.5, and both zero give 0.
    /// </summary>
    private static QuoteTick ToHistoricalQuote(
        string instrumentKey,
        long unixTimeSeconds,
        decimal bid,
        decimal ask,
        decimal bidSize,
        decimal askSize)
    {
        var last = bid > 0 && ask > 0 ? (bid + ask) / 2m : Math.Max(bid, ask);
        return new QuoteTick
        {
            InstrumentKey = instrumentKey.Trim(),
            TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds),
            Last = last,
            Bid = bid,
            Ask = ask,
            BidSize = bidSize,
            AskSize = askSize,
            FeedState = InstrumentFeedStateKind.Live
        };
    }

    /// <summary>
    /// Daily bars request whole days rounded up; every other bar size requests seconds rounded up,
    /// with a minimum of 1. For example, 90 minutes gives "5400 S", 36 hours at "1 day" gives "2
    /// D", and a zero duration gives "1 S".
    /// </summary>
    private static string FormatHistoricalDuration(HistoricalRealtimeBarBackfillRequest request)
    {
        if (request.BarSize.Equals("1 day", StringComparison.OrdinalIgnoreCase))
        {
            var days = Math.Max(1, (int)Math.Ceiling(request.Duration.TotalDays));
            return days.ToString(CultureInfo.InvariantCulture) + " D";
        }

        var seconds = Math.Max(1, (int)Math.Ceiling(request.Duration.TotalSeconds));
        return seconds.ToString(CultureInfo.InvariantCulture) + " S";
    }

    /// <summary>
    /// The timestamp is parsed against the request's time zone when the bar text carries none.
    /// </summary>
    private static RealtimeBarSnapshot ToRealtimeBarSnapshot(
        string instrumentKey,
        HistoricalRealtimeBarBackfillRequest request,
        OfficialIbHistoricalBar bar)
        => new()
    {
        InstrumentKey = instrumentKey.Trim(),
        TimestampUtc = ParseHistoricalBarTimestamp(bar.Time, request),
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Wap = bar.Wap,
        Volume = bar.Volume,
        TradeCount = bar.TradeCount,
        // Midpoint bars say so, as the index session markers read only midpoint bars.
        Source = request.WhatToShow.Equals("MIDPOINT", StringComparison.OrdinalIgnoreCase) ? MarketTradeSource.Midpoint : MarketTradeSource.BrokerBars
    };

    /// <summary>
    /// Formats are tried in order: all digits, then a local time with one or two spaces, then a
    /// local time followed by a zone name. Anything else throws FormatException.
    /// </summary>
    private static DateTimeOffset ParseHistoricalBarTimestamp(
        string value,
        HistoricalRealtimeBarBackfillRequest request)
    {
        var trimmed = value.Trim();
        if (long.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var unixSeconds))
        {
            // An eight-digit number is read as a yyyyMMdd date at local midnight in the request
            // zone before it could be read as epoch seconds.
            if (trimmed.Length == 8
                && DateTime.TryParseExact(
                    trimmed,
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var daily))
            {
                var dayTimeZone = ResolveHistoricalTimeZone(request.TimeZoneId);
                return new DateTimeOffset(daily, dayTimeZone.GetUtcOffset(daily)).ToUniversalTime();
            }

            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        }

        // A time with no zone suffix is taken as local to the request's zone.
        if (DateTime.TryParseExact(
                trimmed,
                ["yyyyMMdd HH:mm:ss", "yyyyMMdd  HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var localAssumed))
        {
            var defaultTimeZone = ResolveHistoricalTimeZone(request.TimeZoneId);
            return new DateTimeOffset(localAssumed, defaultTimeZone.GetUtcOffset(localAssumed)).ToUniversalTime();
        }

        // The zone name is split off at the last space, e.g. "yyyyMMdd 09:30:00 US/Eastern" is
        // parsed as local time in US/Eastern.
        var separator = trimmed.LastIndexOf(' ');
        if (separator > 0
            && DateTime.TryParseExact(
                trimmed[..separator],
                ["yyyyMMdd HH:mm:ss", "yyyyMMdd  HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var withZone))
        {
            var barTimeZone = ResolveHistoricalTimeZone(trimmed[(separator + 1)..]);
            return new DateTimeOffset(withZone, barTimeZone.GetUtcOffset(withZone)).ToUniversalTime();
        }

        throw new FormatException($"Unable to parse IB historical bar timestamp '{value}'.");
    }
}
