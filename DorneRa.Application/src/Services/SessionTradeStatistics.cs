/*
 * Keeps per-second trade tallies for one instrument and folds them into the session windows of the
 * currently displayed trading day, so Snapshot can report prints, average size, average gap and
 * rate. SetSession has to run before Apply gives any useful result. Until then no windows exist,
 * and the retention floor of zero keeps every second. SetSession picks the day from the
 * instrument's session calendar, rebuilds the windows and drops old seconds. It then replays the
 * surviving seconds into the new windows. Apply routes each print through a Second, which
 * deduplicates and revises prints. Only the resulting change in count and size reaches the
 * matching window.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

internal sealed class SessionTradeStatistics
{
    /// <summary>
    /// Zone used for day boundaries when the calendar reports no zone of its own.
    /// </summary>
    private static readonly TimeZoneInfo ArchiveZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);

    private readonly Dictionary<long, Second> _seconds = new();
    private readonly List<Window> _windows = new();
    private InstrumentSessionCalendar? _calendar;
    /// <summary>
    /// Zone id, liquid hours and trading hours the current calendar was built from; any change
    /// rebuilds the calendar and clears _selection.
    /// </summary>
    private (string, string, string) _schedule;
    /// <summary>
    /// Display date and extended-session flag the windows were built for; null forces the next
    /// SetSession to rebuild them.
    /// </summary>
    private (DateOnly, bool)? _selection;
    /// <summary>
    /// Unix seconds below which stored seconds are pruned and new prints are dropped.
    /// </summary>
    private long _retentionFloor;

    internal void SetSession(ResolvedInstrument instrument, QuoteFeedPreferences feeds, DateTimeOffset now)
    {
        var schedule = (instrument.TimeZoneId, instrument.LiquidHours, instrument.TradingHours);
        if (_calendar is null || _schedule != schedule)
        {
            _schedule = schedule;
            _calendar = new InstrumentSessionCalendar(instrument);
            _selection = null;
        }

        var zone = _calendar.TimeZone ?? ArchiveZone;
        var date = _calendar.DisplayDate(now) ?? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).Date);
        var selection = (date, feeds.ExtendedSessionEnabled);
        // Same day and mode as before, so the windows and their counts are already current.
        if (_selection == selection)
        {
            return;
        }

        _selection = selection;
        var day = _calendar.Day(feeds.ExtendedSessionEnabled, date);
        _windows.Clear();
        if (day.Known)
        {
            _windows.AddRange(day.Windows.Select(w => new Window(w.StartUtc.ToUnixTimeSeconds(), w.EndUtc.ToUnixTimeSeconds())));
        }
        else
        {
            // An unknown day falls back to the whole local calendar day, midnight to midnight.
            _windows.Add(new Window(Midnight(date, zone), Midnight(date.AddDays(1), zone)));
        }

        // The floor is the earlier of the previous local midnight and the earliest window start in
        // either session mode, so prints from an extended session that opens before midnight are
        // kept.
        _retentionFloor = Midnight(date.AddDays(-1), zone);
        var earliestStart = _calendar.Day(true, date).Windows
            .Concat(_calendar.Day(false, date).Windows)
            .Select(w => w.StartUtc.ToUnixTimeSeconds())
            .DefaultIfEmpty(_retentionFloor)
            .Min();
        _retentionFloor = Math.Min(earliestStart, _retentionFloor);

        // The loop iterates over a copy because it removes entries. Passing the count as both
        // delta and countAtTime registers each replayed second as non-empty in its new window.
        foreach (var (time, second) in _seconds.ToArray())
        {
            if (time < _retentionFloor)
            {
                _seconds.Remove(time);
            }
            else if (second.Count != 0)
            {
                FindWindow(time)?.Update(time, second.Count, second.Size, second.Count);
            }
        }
    }

    internal void Apply(TradePrint trade, DateTimeOffset now)
    {
        // Supplemental observations and prints stamped after now are ignored.
        if (trade.IsSupplementalObservation || trade.TimestampUtc > now)
        {
            return;
        }

        var time = trade.TimestampUtc.ToUnixTimeSeconds();
        if (time < _retentionFloor)
        {
            return;
        }

        // Eligible prints add their size. A print that is only qualified is stored with zero size,
        // so it can still replace an earlier contribution with the same identity.
        var eligible = TradePricePolicy.IsEligible(trade) && trade.Size > 0m;
        var qualified = trade.QualificationEvidence is not null;
        if (!eligible && !qualified)
        {
            return;
        }

        if (!_seconds.TryGetValue(time, out var second))
        {
            _seconds[time] = second = new Second();
        }

        var previousCount = second.Count;
        var previousSize = second.Size;
        second.Apply(trade, eligible ? trade.Size : 0m);
        // Only the change goes to the window, together with the second's new total, so the window
        // can tell whether the second just became non-empty or empty.
        FindWindow(time)?.Update(time, second.Count - previousCount, second.Size - previousSize, second.Count);
    }

    /// <summary>
    /// Returns prints, average size, average gap and prints per minute. Example: one window with
    /// prints at seconds 100, 100 and 130 gives gaps 2 and span 30, so the gap is 15 s and the rate
    /// is 2*60/30 = 4.00.
    /// </summary>
    internal (long, decimal, TimeSpan?, decimal?) Snapshot()
    {
        long count = 0;
        long gaps = 0;
        long span = 0;
        var size = 0m;
        foreach (var window in _windows)
        {
            count += window.Count;
            size += window.Size;
            if (window.Count >= 2)
            {
                gaps += window.Count - 1;
                span += window.SpanSeconds;
            }
        }

        var averageSize = count == 0 ? 0m : Math.Round(size / count, 2);
        TimeSpan? averageGap = gaps != 0 ? TimeSpan.FromSeconds((double)span / gaps) : null;
        decimal? perMinute = span != 0 ? Math.Round(gaps * 60m / span, 2) : null;
        return (count, averageSize, averageGap, perMinute);
    }

    private Window? FindWindow(long time) =>
        _windows.Find(w => time >= w.From && time < w.To);

    private static long Midnight(DateOnly date, TimeZoneInfo zone)
    {
        var local = date.ToDateTime(TimeOnly.MinValue);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUnixTimeSeconds();
    }

    private sealed class Window(long from, long to)
    {
        private readonly SortedSet<long> _nonempty = new();

        internal long From { get; } = from;

        internal long To { get; } = to;

        internal long Count { get; private set; }

        internal decimal Size { get; private set; }

        /// <summary>
        /// Seconds from the first to the last second that holds a print; zero when one or no
        /// seconds are filled.
        /// </summary>
        internal long SpanSeconds => _nonempty.Count <= 1 ? 0 : _nonempty.Max - _nonempty.Min;

        internal void Update(long time, int count, decimal size, int countAtTime)
        {
            Count += count;
            Size += size;
            // A new total equal to the delta means the second went from empty to filled; a total
            // of zero after a negative delta means it emptied.
            if (countAtTime > 0 && countAtTime == count)
            {
                _nonempty.Add(time);
                return;
            }

            if (countAtTime == 0 && count < 0)
            {
                _nonempty.Remove(time);
            }
        }
    }

    private sealed class Second
    {
        private readonly Dictionary<string, Contribution> _identified = new(StringComparer.Ordinal);
        private HashSet<LegacyIdentity>? _anonymous;
        /// <summary>
        /// Set by the first historical-tick print; from then on this second holds only historical
        /// data.
        /// </summary>
        private bool _historical;

        internal int Count { get; private set; }

        internal decimal Size { get; private set; }

        internal void Apply(TradePrint trade, decimal size)
        {
            var historical = trade.Source == MarketTradeSource.HistoricalTicks;
            // The first historical print discards the live contributions already counted for this
            // second.
            if (historical && !_historical)
            {
                _identified.Clear();
                _anonymous?.Clear();
                Count = 0;
                Size = 0m;
                _historical = true;
            }

            if (_historical && !historical)
            {
                return;
            }

            var identity = TradePricePolicy.OriginalIdentity(trade);
            if (identity.Length != 0)
            {
                var evidence = trade.QualificationEvidence;
                // Verified prints rank by verification ticks, at least 1, and unverified ones rank
                // 0. An older revision is ignored, while an equal or newer one replaces the stored
                // contribution.
                var revision = evidence is not null ? Math.Max(1L, evidence.VerifiedAtUtc.UtcTicks) : 0L;
                if (_identified.TryGetValue(identity, out var previous))
                {
                    if (previous.Revision > revision)
                    {
                        return;
                    }

                    Size -= previous.Size;
                    if (previous.Size > 0m)
                    {
                        Count--;
                    }
                }

                _identified[identity] = new Contribution(size, revision);
            }
            else
            {
                // Prints without an identity need a positive size and are deduplicated on time
                // ticks, price, size and upper-cased exchange.
                if (size <= 0m)
                {
                    return;
                }

                _anonymous ??= new HashSet<LegacyIdentity>();
                if (!_anonymous.Add(new LegacyIdentity(trade.TimestampUtc.UtcTicks, trade.Price, size, trade.Exchange.ToUpperInvariant())))
                {
                    return;
                }
            }

            Size += size;
            if (size > 0m)
            {
                Count++;
            }
        }
    }

    private readonly record struct Contribution(decimal Size, long Revision);

    private readonly record struct LegacyIdentity(long Time, decimal Price, decimal Size, string Exchange);
}
