using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class AutoTradeRecordedLiquidity
{
    private readonly TimeZoneInfo _zone;
    private readonly Dictionary<string, Accumulator> _instruments;
    private DateOnly? _day;
    public AutoTradeRecordedLiquidity(string timeZoneId)
    {
        _zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        _instruments = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
    }
    public void Remove(string key) => _instruments.Remove(key);
    public void Reset() { _instruments.Clear(); _day = null; }
    public void OnEvent(ReplayEvent item)
    {
        // WinForms resets the day state once the cumulative event is published.
        // Updating it here reproduces that boundary before the first quote even
        // when the recording has required yet no eligible sized bar.
        var local = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(item.AvailableAtUtc, _zone).DateTime);
        // Any change of local day, forward or backward, drops all instrument state.
        if (_day != local) { _instruments.Clear(); _day = local; }
        var bar = item.Kind is ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalRealtimeBar ? item.Bar : null;
        // Only eligible, non-negative bars are counted, and only once their 5-second span has
        // closed, on a 5-second boundary, and on the same local day as the event.
        if (bar is null || !TradePricePolicy.IsEligible(bar)
            || bar.Volume < 0
            || bar.TimestampUtc.AddSeconds(5) > item.AvailableAtUtc
            || bar.TimestampUtc.UtcTicks % TimeSpan.FromSeconds(5).Ticks != 0
            || DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(bar.TimestampUtc, _zone).DateTime) != local)
            return;
        if (!_instruments.TryGetValue(item.InstrumentKey, out var state))
            _instruments[item.InstrumentKey] = state = new();
        // FVG replay can contain a duplicate stored event. WinForms keeps raw
        // volume and count but subtracts duplicated OHLC values afterward; a
        // six-digit NUMERIC cannot represent that raw price aggregate, so keep
        // both the count and the exact denominator-neutral volume replay.
        if (!state.Seen.Add(bar.TimestampUtc))
            return;
        // Zero-volume bars still fill minute slots but do not count toward the bar total, average
        // or spacing.
        if (bar.Volume > 0)
        {
            state.Count++;
            state.Volume += bar.Volume;
            state.First = (state.First is not { } first || bar.TimestampUtc < first)
                ? bar.TimestampUtc : first;
            state.Last = (state.Last is not { } last || bar.TimestampUtc > last)
                ? bar.TimestampUtc : last;
        }
        // Floors the timestamp to the minute, so 10:15:35 becomes 10:15:00.
        var minute = new DateTimeOffset(
            bar.TimestampUtc.UtcTicks - bar.TimestampUtc.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
        if (state.Minute is not { } current || minute > current)
        {
            state.Minute = minute;
            state.MinuteBars.Clear();
        }
        // Bars from a minute older than the current one are dropped rather than reopening it.
        if (minute != state.Minute) return;
        state.MinuteBars[bar.TimestampUtc.Second] = bar.Volume;
        // Twelve distinct 5-second slots fill one minute; the completed stamp is the minute's end,
        // so 10:15 completes at 10:16.
        if (state.MinuteBars.Count == 12)
        {
            state.CompletedMinute = minute.AddMinutes(1);
            state.CompletedVolume = state.MinuteBars.Values.Sum();
        }
    }
    public AutoTradeLiquidity Snapshot(string key, DateTimeOffset now, TimeSpan maximumAge)
    {
        // An unknown instrument yields a zero count and no statistics rather than failing.
        if (!_instruments.TryGetValue(key, out var state))
            return new(0, null, null, null, null, null);
        // Statistics are reported only when the newest bar is not in the future and no older than
        // the maximum age.
        var whole = state.Last is { } last && last <= now && now - last <= maximumAge;
        var complete = state.CompletedMinute is { } completed
            && completed <= now && now - completed <= maximumAge;
        // Average volume and average spacing need more than two bars; with 3 bars 10 seconds apart
        // the spacing is 20 / 3, truncated to 6.
        return new(
            state.Count,
            whole && state.Count > 2
                ? decimal.Truncate(state.Volume / state.Count) : null,
            whole && state.Count > 2
                ? decimal.Truncate(StableNumerics.ToDecimal((state.Last.Value - state.First!.Value).TotalSeconds) / state.Count)
                : null,
            complete ? state.CompletedVolume : null, state.Last, state.CompletedMinute);
    }

    private sealed class Accumulator
    {
        public long Count; public decimal Volume;
        public decimal? CompletedVolume;
        public DateTimeOffset? First, Last, Minute, CompletedMinute;
        public HashSet<DateTimeOffset> Seen { get; } = [];
        public Dictionary<int, decimal> MinuteBars { get; } = [];
    }
}
