using System.Collections.Concurrent;
using System.Globalization;

namespace DorneRa.Domain;

/// <summary>
/// The resolved trading calendar for a single instrument: the complete liquid (regular) and
/// trading (liquid plus extended) sessions <see cref="MarketSessionResolver"/> published for
/// <see cref="ResolvedInstrument.LiquidHours" />/<see cref="ResolvedInstrument.TradingHours" />,
/// compiled once into UTC instants so membership tests are a scan per series point.
///
/// <para>Frontends select where this calendar is trusted authoritative coverage by proper subset
/// only. Once the instrument is enriched and its selected segment is non-empty,
/// presentation-gating, recovery, and releveling may omit points outside that selected
/// calendar. Unknown instruments and an empty segment retain the legacy preferences-only
/// behavior.</para>
/// </summary>
public sealed class InstrumentSessionCalendar
{
    /// <summary>Compiled calendar for one tariff. Closure dates live apart from
    /// <see cref="Windows"/>, so "known to this tariff" and "empty string means closed all
    /// day" are two different questions, as they are in IB's payload.</summary>
    private sealed record Calendar(HashSet<DateOnly> KnownDates, HashSet<DateOnly> ClosedDates, IReadOnlyList<MarketSessionWindow> Windows)
    {
        /// <summary>
        /// Shared by both segments when the timezone cannot be resolved, so no date is known and no
        /// window matches.
        /// </summary>
        public static Calendar Empty { get; } = new([], [], []);
    }

    /// <summary>No timezone means the payload could not be turned into a clock.</summary>
    public TimeZoneInfo? TimeZone { get; }
    public IReadOnlyList<MarketSessionWindow> LiquidWindows => _liquid.Windows;
    public IReadOnlyList<MarketSessionWindow> TradingWindows => _trading.Windows;

    private readonly Calendar _liquid;
    private readonly Calendar _trading;
    private readonly bool _recoversExtendedHours;

    public InstrumentSessionCalendar(ResolvedInstrument instrument)
    {
        TimeZone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId);
        // Compiling is skipped without a timezone because Contains returns null before it looks at
        // any window.
        _liquid = TimeZone is null ? Calendar.Empty : Compile(instrument, instrument.LiquidHours);
        _trading = TimeZone is null ? Calendar.Empty : Compile(instrument, instrument.TradingHours);
        _recoversExtendedHours = RecoversExtendedHours(instrument);
    }

    // Deliberately shares the presentation gate's tariff decision.
    public IReadOnlyList<MarketSessionWindow> SelectedWindows(QuoteFeedPreferences feeds) =>
        feeds.ExtendedSessionEnabled ? TradingWindows : LiquidWindows;

    /// <summary>Futures and continuous futures recover candles over the
    /// complete selected tariff.</summary>
    public static bool RecoversExtendedHours(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) ||
        instrument.SecurityType.Equals("CONTFUT", StringComparison.OrdinalIgnoreCase);

    /// <summary>The selected tariff, except that extended tracking of an instrument
    /// that does not recover extended hours limits candle recovery to the liquid
    /// coverage.</summary>
    public IReadOnlyList<MarketSessionWindow> RecoveryWindows(QuoteFeedPreferences feeds)
    {
        var selected = SelectedWindows(feeds);
        if (_recoversExtendedHours || !feeds.ExtendedSessionEnabled)
            return selected;

        // Clips each tracked window to every liquid window it overlaps. For example, a trading
        // window of 04:00–20:00 and a liquid window of 09:30–16:00 give 09:30–16:00, keeping the
        // liquid window's other fields.
        return LiquidWindows
            .SelectMany(liquid => selected
                .Where(tracked => tracked.StartUtc < liquid.EndUtc && tracked.EndUtc > liquid.StartUtc)
                .Select(tracked => liquid with
                {
                    StartUtc = liquid.StartUtc > tracked.StartUtc ? liquid.StartUtc : tracked.StartUtc,
                    EndUtc = liquid.EndUtc < tracked.EndUtc ? liquid.EndUtc : tracked.EndUtc,
                }))
            .OrderBy(window => window.StartUtc)
            .ToArray();
    }

    /// <summary>
    /// Whether <paramref name="at"/> is inside the selected segment. `null`
    /// deliberately means "this calendar has no authority here", never closed.
    /// </summary>
    public bool? Contains(QuoteFeedPreferences feeds, DateTimeOffset at) =>
        Contains(feeds.ExtendedSessionEnabled ? _trading : _liquid, at);

    /// <summary>
    /// Unknown (null) counts as included, so a day missing from the calendar never hides points.
    /// </summary>
    public bool Includes(QuoteFeedPreferences feeds, DateTimeOffset at)
        => Contains(feeds, at) is not false;

    /// <summary>Filter a UTC-ascending source through
    /// <see cref="Includes(QuoteFeedPreferences, DateTimeOffset)"/>, returning
    /// <paramref name="source"/> itself, by reference, whenever the calendar had
    /// nothing to remove, so the common filtering-off case returns the original
    /// list.</summary>
    public IReadOnlyList<T> Select<T>(
        QuoteFeedPreferences feeds, IReadOnlyList<T> source, Func<T, DateTimeOffset> timestamp)
    {
        // Timestamps are read per item and the whole source is scanned, so ascending order is not
        // relied on here.
        var gated = source.Where(item => Includes(feeds, timestamp(item))).ToArray();
        // A count match means nothing was removed, so callers can compare by reference to detect
        // "unchanged".
        return gated.Length == source.Count ? source : gated;
    }

    private bool? Contains(Calendar calendar, DateTimeOffset at)
    {
        if (TimeZone is null)
            return null;
        if (calendar.Windows.Any(w => IsInside(w, at)))
            return true;

        // No ready calendar on the queried day, or an unmapped segment: true
        // authority is unavailable, so callers must preserve their existing
        // behavior instead of hiding the event as market-closed.
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZone).DateTime);
        // False only for a date this tariff lists, which includes a CLOSED date with no windows.
        // Any other date gives null, meaning the calendar has no authority there.
        return calendar.KnownDates.Contains(day) ? false : null;
    }

    /// <summary>A snapshot of the instrument's session phase, with
    /// <see cref="TrackedSessionPhase.Unknown"/> when this calendar has no
    /// schedule to say.</summary>
    public TrackedSessionPhase Resolve(QuoteFeedPreferences feeds, DateTimeOffset at)
    {
        var contained = Contains(feeds, at);
        if (contained is true)
            return TrackedSessionPhase.Open;
        if (contained is null)
            return TrackedSessionPhase.Unknown;
        // With extended tracking the trading tariff was already tested, so a miss there is plainly
        // closed.
        if (feeds.ExtendedSessionEnabled)
            return TrackedSessionPhase.Closed;

        // Outside the liquid session: pre-market, after hours, or a gap
        // inside the trading window that holds this instant.
        var owner = TradingWindows.FirstOrDefault(w => IsInside(w, at));
        if (owner is null)
            return TrackedSessionPhase.Closed;
        // These are the liquid windows overlapping the trading window that holds the instant, in
        // start order because windows are sorted at compile time.
        var rth = LiquidWindows
            .Where(w => w.StartUtc < owner.EndUtc && w.EndUtc > owner.StartUtc)
            .ToArray();
        // A trading session with no liquid part has no pre-market or after-hours to name.
        if (rth.Length == 0)
            return TrackedSessionPhase.Closed;
        if (at < rth[0].StartUtc)
            return TrackedSessionPhase.PreMarket;
        // An instant between two liquid windows of the same session is a midday gap and reads as
        // Closed.
        return at >= rth[^1].EndUtc
            ? TrackedSessionPhase.AfterHours
            : TrackedSessionPhase.Closed;
    }

    /// <summary>The session date of the trading or liquid window that holds
    /// <paramref name="at"/>, so stamp dates match the session table; fall back
    /// to the timezone's local day when no window holds it.</summary>
    public DateOnly? DisplayDate(DateTimeOffset at)
    {
        if (TimeZone is null)
            return null;

        // Trading is checked first because it covers the liquid hours, so an overnight instant
        // takes its session date and not the local calendar day.
        if (TradingWindows.FirstOrDefault(w => IsInside(w, at)) is { } trading)
            return trading.SessionDate;
        if (LiquidWindows.FirstOrDefault(w => IsInside(w, at)) is { } liquid)
            return liquid.SessionDate;

        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZone).DateTime);
    }

    /// <summary>The trading windows and overlapping liquid windows of the
    /// session date that holds <paramref name="at"/>, when that session runs
    /// past its date in the exchange timezone.</summary>
    public InstrumentOvernightSession? OvernightSession(DateTimeOffset at)
    {
        if (TimeZone is null || DisplayDate(at) is not { } day)
            return null;
        var trading = Day(true, day).Windows;
        if (trading.Count == 0)
            return null;

        // One tick is taken off because windows are half-open. A session ending exactly at local
        // midnight would otherwise count as crossing into the next day.
        var closes = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(trading[^1].EndUtc.AddTicks(-1), TimeZone).DateTime);
        if (closes <= day)
            return null;

        // These are the liquid windows anywhere within the span from the first trading start to
        // the last trading end.
        var liquid = LiquidWindows
            .Where(w => w.StartUtc < trading[^1].EndUtc && w.EndUtc > trading[0].StartUtc)
            .ToArray();
        return new InstrumentOvernightSession(day, trading, liquid);
    }

    /// <summary>The windows an overnight chart shows: the full trading session
    /// when extended hours are tracked, before the liquid opener, or when there is
    /// no liquid segment; otherwise the liquid windows.</summary>
    public IReadOnlyList<MarketSessionWindow>? OvernightDisplayWindows(
        QuoteFeedPreferences feeds, DateTimeOffset at)
    {
        var session = OvernightSession(at);
        if (session is null)
            return null;
        // Before the liquid opener the whole trading session is shown, so the pre-open minutes
        // stay visible until liquid trading begins.
        if (feeds.ExtendedSessionEnabled || session.Liquid.Count == 0 || at < session.Liquid[0].StartUtc)
            return session.Trading;
        return session.Liquid;
    }

    /// <summary>Liquid-only chart filtering must discard overnight minutes before the
    /// liquid opener while retaining their lower-frequency prior close, so the chart
    /// can reveal the trading-to-liquid boundary.</summary>
    public IReadOnlyList<T> SelectDisplayed<T>(
        QuoteFeedPreferences feeds, DateTimeOffset at,
        IReadOnlyList<T> source, Func<T, DateTimeOffset> timestamp)
    {
        // Sessions that do not cross midnight fall back to the ordinary selected-segment filter.
        if (OvernightDisplayWindows(feeds, at) is not { } windows)
            return Select(feeds, source, timestamp);
        // Unlike Select, an instant outside every window here is dropped, even where the calendar
        // has no authority.
        var gated = source.Where(item => windows.Any(w => IsInside(w, timestamp(item)))).ToArray();
        return gated.Length == source.Count ? source : gated;
    }

    /// <summary>The calendar's session windows for one day, as held verbatim:
    /// an empty <see cref="InstrumentSessionDay.Windows"/> on a known trading
    /// date is a closure (bank holiday in that market); <c>Known == false</c>
    /// is "this date is not in the calendar at all".</summary>
    public InstrumentSessionDay Day(bool extended, DateOnly? date)
    {
        var calendar = extended ? _trading : _liquid;
        // A missing date and an unlisted date both report Known = false, with Closed false and no
        // windows.
        if (date is not { } day || !calendar.KnownDates.Contains(day))
            return new InstrumentSessionDay(date, false, false, []);
        return new InstrumentSessionDay(day, true, calendar.ClosedDates.Contains(day),
            calendar.Windows.Where(w => w.SessionDate == day).ToArray());
    }

    // Half-open: a window holds its start but not its end.
    private static bool IsInside(MarketSessionWindow w, DateTimeOffset at) =>
        at >= w.StartUtc && at < w.EndUtc;

    private static Calendar Compile(ResolvedInstrument instrument, string schedule)
    {
        var known = new HashSet<DateOnly>();
        var closed = new HashSet<DateOnly>();
        var windows = new List<MarketSessionWindow>();
        // IB's "date:hours" entries, grouped by date; a date mixing CLOSED with hours is skipped.
        var scheduleEntries = new Dictionary<DateOnly, List<string>>();
        // Entries are separated by ';'. Anything without a colon after a position-zero prefix, or
        // without a yyyyMMdd date before the colon, is ignored.
        foreach (var entry in schedule.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = entry.IndexOf(':');
            if (colon > 0 && DateOnly.TryParseExact(
                    entry[..colon], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var entryDay))
            {
                if (!scheduleEntries.TryGetValue(entryDay, out var entries))
                    scheduleEntries[entryDay] = entries = [];
                entries.Add(entry[(colon + 1)..].Trim());
            }
        }
        // The resolver reads LiquidHours, so the schedule under compilation is substituted there.
        // This lets trading hours be compiled through the same path.
        var parsed = instrument with { LiquidHours = schedule };
        foreach (var (day, entries) in scheduleEntries)
        {
            var closedEntry = entries.Any(entry => entry.Equals("CLOSED", StringComparison.OrdinalIgnoreCase));
            // A date listing both CLOSED and hours is contradictory, so it stays unknown. Queries
            // on it then return null and are not reported as closed.
            if (closedEntry && entries.Any(entry => !entry.Equals("CLOSED", StringComparison.OrdinalIgnoreCase)))
                continue;
            if (closedEntry)
            {
                known.Add(day);
                closed.Add(day);
                continue;
            }

            var dayWindows = MarketSessionResolver.GetRegularSessionWindows(parsed, day);
            // A date whose hours yield no windows is not marked known, so it also reads as no
            // authority and not as closed.
            if (dayWindows.Count > 0)
            {
                known.Add(day);
                windows.AddRange(dayWindows);
            }
        }
        // Sorting by start keeps the rth[0] and rth[^1] order in Resolve and the trading[0] and
        // trading[^1] order in OvernightSession.
        return new Calendar(known, closed,
            windows.OrderBy(window => window.StartUtc).ToArray());
    }
}

/// <summary>One calendar day of a liquid/extended tariff: whether the date is
/// known to the tariff, whether it is closed, and its session windows.</summary>
public sealed record InstrumentSessionDay(
    DateOnly? Date, bool Known, bool Closed, IReadOnlyList<MarketSessionWindow> Windows);

/// <summary>The exact chart tariff for one instrument-session date. Trading
/// bounds the whole event; Liquid, when present, supplies the lower-frequency
/// transition point and the exchange-boundary reveal.</summary>
public sealed record InstrumentOvernightSession(
    DateOnly Date, IReadOnlyList<MarketSessionWindow> Trading,
    IReadOnlyList<MarketSessionWindow> Liquid)
{
    /// <summary>
    /// Assumes Trading is non-empty, which OvernightSession guarantees before constructing one.
    /// </summary>
    public DateTimeOffset StartUtc => Trading[0].StartUtc;
}
