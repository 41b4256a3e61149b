/*
 * Emits one open and one close event per local trading day for two fixed stock indices.
 * CollectAsync picks an instrument key for each market and hands it to CollectMarketAsync, which
 * waits for the session boundary, reads the archived real-time bar at that instant and asks
 * ReadReferenceAsync for a previous-close reference. Emitted markers are kept in a per-instance
 * set, so repeated polling on the same instance yields each marker once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Publie l'ouverture et la fermeture des indices suivis, une fois par séance.
/// </summary>
public sealed class MarketSessionMarkers
{
    private static readonly TimeZoneInfo Paris = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");
    private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    /// <summary>
    /// Open and close times must equal archived bar timestamps exactly, because IsIndexBar compares
    /// timestamps for equality.
    /// </summary>
    private static readonly Market[] Markets =
    [
        new(
            MarketPulseRole.Cac40,
            "CAC40",
            "CAC 40",
            Paris,
            new TimeOnly(9, 1),
            new TimeOnly(17, 29, 55)),
        new(
            MarketPulseRole.DowJones,
            "INDU",
            "Dow Jones",
            NewYork,
            new TimeOnly(9, 30),
            new TimeOnly(15, 59, 55))
    ];
    private readonly IMarketDataArchiveReader archive;
    private readonly TimeZoneInfo archiveTimeZone;
    /// <summary>
    /// Records the markers already emitted; Date is the market's local date, not the UTC date.
    /// </summary>
    private readonly HashSet<(MarketPulseRole Role, DateOnly Date, MarketAnalysisKind Kind)> _published = [];

    public MarketSessionMarkers(IMarketDataArchiveReader archive, TimeZoneInfo archiveTimeZone)
    {
        this.archive = archive;
        this.archiveTimeZone = archiveTimeZone;
    }

    /// <summary>
    /// Publie chaque borne des indices une seule fois à mesure de l'heure courante.
    /// </summary>
    public async IAsyncEnumerable<MarketAnalysisEvent> CollectAsync(
        DateTimeOffset nowUtc,
        IReadOnlyList<MarketPulseItemDefinition> pulse,
        IReadOnlyList<InstrumentRuntimeState> runtime,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var market in Markets)
        {
            // The date comes from the market's own zone, e.g. 02:00 UTC is still the previous day
            // in New York.
            var local = TimeZoneInfo.ConvertTime(nowUtc, market.Zone);
            var date = DateOnly.FromDateTime(local.Date);
            // Drops this market's markers from earlier dates so the set stays small; today's
            // markers stay, which blocks re-emission on later polls.
            _published.RemoveWhere(marker => marker.Role == market.Role && marker.Date < date);
            if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                continue;
            var item = pulse.FirstOrDefault(item => item.Role == market.Role);
            // A market missing from pulse still runs; only an item that is present and disabled
            // skips it.
            if (item is not null && !item.Enabled)
                continue;
            // Prefers a runtime index instrument with the market symbol that is a system
            // instrument or subscribed, and otherwise falls back to the pulse item's resolved key.
            var key = runtime.FirstOrDefault(state => state.Instrument.SecurityType.Equals("IND", StringComparison.OrdinalIgnoreCase)
                    && state.Instrument.Symbol.Equals(market.Symbol, StringComparison.OrdinalIgnoreCase)
                    && (state.IsSystemInstrument || state.IsSubscribed))
                ?.Instrument.StableKey
                ?? item?.ResolvedInstrumentKey;
            if (string.IsNullOrWhiteSpace(key))
                continue;
            await foreach (var analysis in CollectMarketAsync(market, date, key, nowUtc, cancellationToken))
                yield return analysis;
        }
    }

    private async IAsyncEnumerable<MarketAnalysisEvent> CollectMarketAsync(
        Market market,
        DateOnly date,
        string key,
        DateTimeOffset nowUtc,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Open is checked before close, so on a late first poll both can be yielded in that order.
        foreach (var kind in new[] { MarketAnalysisKind.SessionOpen, MarketAnalysisKind.SessionClose })
        {
            var opening = kind == MarketAnalysisKind.SessionOpen;
            // Example: a CAC 40 date with 09:01 in Paris time, converted to the matching UTC
            // instant.
            var localEvent = date.ToDateTime(opening ? market.Open : market.Close);
            var timestamp = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(localEvent, market.Zone));
            var marker = (market.Role, date, kind);
            // Waits until 5 seconds past the boundary before looking for data.
            if (_published.Contains(marker) || nowUtc < timestamp.AddSeconds(5))
                continue;
            // Live bars are looked up by the archive-zone day, and restored bars are looked up by
            // the UTC day.
            var archiveDate = ArchiveDate(timestamp);
            var bar = await archive.ReadRealtimeBarsAsync(archiveDate, key, timestamp, timestamp, cancellationToken)
                          .FirstOrDefaultAsync(candidate => IsIndexBar(candidate, timestamp), cancellationToken)
                      ?? await archive.ReadRestoredRealtimeBarsAsync(DateOnly.FromDateTime(timestamp.UtcDateTime), key, timestamp, timestamp, cancellationToken)
                          .FirstOrDefaultAsync(candidate => IsIndexBar(candidate, timestamp), cancellationToken);
            if (bar is null)
                continue;
            var previous = await ReadReferenceAsync(key, timestamp, opening, nowUtc, cancellationToken);
            // Between 5 and 35 seconds past the boundary, a missing reference means a retry on a
            // later poll; after that, the event is emitted with a null reference.
            if (previous is null && nowUtc < timestamp.AddSeconds(35))
                continue;
            // The marker is added before yielding, so it counts as published even if the consumer
            // stops after this item.
            _ = _published.Add(marker);
            yield return new MarketAnalysisEvent
            {
                TimestampUtc = timestamp,
                ObservedUtc = nowUtc,
                InstrumentKey = key,
                DisplaySymbol = market.Label,
                Kind = kind,
                SessionMarker = new MarketSessionMarkerObservation(bar.Close, previous)
            };
        }
    }

    private async Task<decimal?> ReadReferenceAsync(string key, DateTimeOffset timestamp, bool opening, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        var from = timestamp.AddMinutes(-5);
        // Example: open at 09:01:00 and now 09:01:12 gives a window of 08:56:00 to 09:01:12; for a
        // close, the window ends at the boundary.
        var to = opening ? (nowUtc < timestamp.AddSeconds(30) ? nowUtc : timestamp.AddSeconds(30)) : timestamp;
        QuoteTick? closeBefore = null, openNext = null;
        // Walks each archive day in the window, since the window can cross midnight in the archive
        // zone.
        for (var date = ArchiveDate(from); date <= ArchiveDate(to); date = date.AddDays(1))
        {
            var stream = archive.ReadQuotesAsync(date, key, from, to, cancellationToken);
            await using var enumerator = stream.GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                var quote = enumerator.Current;
                if (!quote.PreviousClose.HasValue || quote.PreviousClose.Value <= 0m)
                    continue;
                // Keeps the latest quote at or before the boundary; on equal timestamps the one
                // read last wins.
                if (quote.TimestampUtc <= timestamp && (closeBefore is null || quote.TimestampUtc >= closeBefore.TimestampUtc))
                    closeBefore = quote;
                if (quote.TimestampUtc > timestamp && (openNext is null || quote.TimestampUtc < openNext.TimestampUtc))
                    openNext = quote;
            }
        }
        // The earliest quote after the boundary is used only when none precede it, which can
        // happen only for opens.
        return (closeBefore ?? openNext)?.PreviousClose;
    }

    private DateOnly ArchiveDate(DateTimeOffset timestamp)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(timestamp, archiveTimeZone).Date);

    /// <summary>
    /// A bar counts only if it has the exact timestamp, a midpoint source, is complete and has a
    /// positive close.
    /// </summary>
    private static bool IsIndexBar(RealtimeBarSnapshot bar, DateTimeOffset timestamp)
        => bar.TimestampUtc == timestamp && bar.Source == MarketTradeSource.Midpoint && !bar.IsPartial && bar.Close > 0m;

    private sealed record Market(MarketPulseRole Role, string Symbol, string Label, TimeZoneInfo Zone, TimeOnly Open, TimeOnly Close);
}
