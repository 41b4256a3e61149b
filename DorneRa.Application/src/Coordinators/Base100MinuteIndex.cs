using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// One-minute bars of one instrument on one market date, kept up to date bar by bar. A bar
/// replaces an earlier bar with the same timestamp, and only its own minute is rebuilt, with the
/// calculator's rules (a minute exists once it holds its :55 bar). Revision rises on every change,
/// so a cached relative-strength result can tell that the minutes moved.
/// </summary>
internal sealed class Base100MinuteIndex
{
    private readonly DateOnly _marketDate;
    private readonly string _timeZoneId;
    private readonly TimeZoneInfo _zone;
    private readonly Base100RelativeStrengthCalculator _calculator;
    private readonly Dictionary<DateTimeOffset, Dictionary<DateTimeOffset, RealtimeBarSnapshot>> _barsByMinute = new();
    private readonly SortedDictionary<DateTimeOffset, Base100OneMinuteBar> _minutes = new();
    private IReadOnlyList<Base100OneMinuteBar>? _ordered;

    private Base100MinuteIndex(DateOnly marketDate, string timeZoneId, Base100RelativeStrengthCalculator calculator)
    {
        _marketDate = marketDate;
        _timeZoneId = timeZoneId;
        _zone = WorkspaceTimeZone.Resolve(timeZoneId);
        _calculator = calculator;
    }

    public static Base100MinuteIndex ForMarketDate(DateOnly marketDate, string timeZoneId, Base100RelativeStrengthCalculator calculator) =>
        new(marketDate, timeZoneId, calculator);

    public long Revision { get; private set; }

    /// <summary>
    /// Minutes in time order; the list is rebuilt only after a change.
    /// </summary>
    public IReadOnlyList<Base100OneMinuteBar> Minutes => _ordered ??= [.. _minutes.Values];

    /// <summary>
    /// A bar of another market date is ignored.
    /// </summary>
    public void Add(RealtimeBarSnapshot bar)
    {
        var local = TimeZoneInfo.ConvertTime(bar.TimestampUtc, _zone);
        if (DateOnly.FromDateTime(local.DateTime) != _marketDate) return;
        var minute = bar.TimestampUtc.AddTicks(-(local.Ticks % TimeSpan.TicksPerMinute));
        if (!_barsByMinute.TryGetValue(minute, out var bars))
            _barsByMinute[minute] = bars = new();
        bars[bar.TimestampUtc] = bar;
        var rebuilt = _calculator.BuildOneMinuteBars(bars.Values, _timeZoneId);
        if (rebuilt.Count > 0) _minutes[minute] = rebuilt[0];
        else _minutes.Remove(minute);
        _ordered = null;
        Revision++;
    }
}
