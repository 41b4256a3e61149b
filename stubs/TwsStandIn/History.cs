// Stand-in for TWS's historical data service (HMDS): bars and ticks rebuilt from the same walk as
// the live feeds, so history and live data agree; error 162 when the range holds no data (before
// listing, after expiry, or only closed hours).
using System.Globalization;
using IBApi;

namespace TwsStandIn;

internal static class History
{
    /// <summary>
    /// No pacing limits are enforced here, while TWS rejects too many historical requests in a
    /// short span with a pacing violation. keepUpToDate (argument 8) is ignored, so no
    /// historicalDataUpdate follows the end marker as TWS would send.
    /// </summary>
    public static void Bars(Session s, Args a, Instrument inst, string exchange, long now)
    {
        var (reqId, what, regularHours, dateFormat) = (a.I(0), a.S(5).Trim().ToUpperInvariant(), a.I(6) != 0, a.I(7));
        // Bar sizes accept any count of sec, min, hour or day and refuse weeks and months, while
        // TWS takes only its fixed list of sizes, including 1 week and 1 month. whatToShow values
        // beyond these four, such as ADJUSTED_LAST or BID_ASK, are valid in TWS but refused here.
        if (!TryParseTime(a.S(2), inst.Trading.Zone, now + 1, out var end) || !TrySeconds(a.S(3), Durations, out var span)
            || !TrySeconds(a.S(4), BarSizes, out var size) || what is not ("TRADES" or "MIDPOINT" or "BID" or "ASK"))
        {
            s.Error(reqId, 321, $"Error validating request:-'hd' : cause - invalid end '{a.S(2)}', duration '{a.S(3)}', bar size '{a.S(4)}' or whatToShow '{what}'.");
            return;
        }

        var (start, to) = (end - span, Math.Min(end, now + 1));
        List<Bar> bars = [];
        if (size >= 86400)
        {
            foreach (var (open, close) in (regularHours ? inst.Liquid : inst.Trading).Between(start, to))
                if (BarBuilder.Of(inst.Samples(what, Math.Max(open, start), Math.Min(close, to), regularHours)) is { } day)
                    bars.Add(ToBar(day, inst.Trading.Format(close - 1, "yyyyMMdd")));
        }
        else
        {
            BarBuilder? bar = null;
            long bucket = -1;
            foreach (var tick in inst.Samples(what, start, to, regularHours))
            {
                if (tick.Time / size * size != bucket)
                {
                    if (bar is not null) bars.Add(ToBar(bar, Text(inst, bucket, dateFormat)));
                    (bar, bucket) = (new BarBuilder(), tick.Time / size * size);
                }

                bar!.Add(tick);
            }

            if (bar is not null) bars.Add(ToBar(bar, Text(inst, bucket, dateFormat)));
        }

        if (bars.Count == 0)
        {
            NoData(s, reqId, inst, exchange, what);
            return;
        }

        foreach (var bar in bars) s.Send("historicalData", reqId, bar);
        s.Send("historicalDataEnd", reqId, Text(inst, start, 1), Text(inst, end, 1));
    }

    public static void Ticks(Session s, Args a, Instrument inst, string exchange, long now)
    {
        var (reqId, count, what, regularHours, ignoreSize) = (a.I(0), Math.Clamp(a.I(4), 1, 1000), a.S(5).Trim().ToUpperInvariant(), a.I(6) != 0, a.B(7));
        // A request that gives both a start and an end runs forward from the start here, while TWS
        // requires exactly one of the two.
        var forward = a.S(2).Trim().Length > 0;
        if (!TryParseTime(a.S(2), inst.Trading.Zone, 0, out var from) || !TryParseTime(a.S(3), inst.Trading.Zone, now + 1, out var to)
            || what is not ("TRADES" or "BID_ASK" or "MIDPOINT"))
        {
            s.Error(reqId, 321, $"Error validating request:-'ht' : cause - invalid start '{a.S(2)}', end '{a.S(3)}' or whatToShow '{what}'.");
            return;
        }

        // Searched at most seven days from the given bound.
        to = Math.Min(Math.Min(to, now + 1), forward ? from + 7 * 86400 : long.MaxValue);
        if (!forward) from = to - 7 * 86400;
        (from, to) = (Math.Max(from, inst.Listed), Math.Min(to, inst.Expires));
        var windows = from < to ? (regularHours ? inst.Liquid : inst.Trading).Between(from, to) : [];
        if (!forward) windows.Reverse();
        List<long> times = [];
        foreach (var (open, close) in windows)
        {
            var (first, last) = (Math.Max(open, from), Math.Min(close, to) - 1);
            for (var t = forward ? first : last; t >= first && t <= last && times.Count < count; t += forward ? 1 : -1)
            {
                if (what == "TRADES" ? inst.TradeAt(t) is not null
                    : t == open || inst.Quote(t) != inst.Quote(t - 1)
                      || (what == "BID_ASK" && !ignoreSize && (inst.QuoteSize(t, 0, 1), inst.QuoteSize(t, 0, 0)) != (inst.QuoteSize(t - 1, 0, 1), inst.QuoteSize(t - 1, 0, 0))))
                    times.Add(t);
            }
        }

        if (times.Count == 0)
        {
            NoData(s, reqId, inst, exchange, what);
            return;
        }

        times.Sort();
        switch (what)
        {
            case "TRADES":
                s.Send("historicalTicksLast", reqId, times.Select(t => inst.TradeAt(t)!.Value).Select(trade => new HistoricalTickLast
                {
                    Time = trade.Time, Price = trade.Price, Size = trade.Size, Exchange = inst.TradeExchange,
                }).ToArray(), true);
                break;
            case "BID_ASK":
                s.Send("historicalTicksBidAsk", reqId, times.Select(t => (t, q: inst.Quote(t))).Select(item => new HistoricalTickBidAsk
                {
                    Time = item.t, PriceBid = item.q.Bid, PriceAsk = item.q.Ask, SizeBid = inst.QuoteSize(item.t, 0, 1), SizeAsk = inst.QuoteSize(item.t, 0, 0),
                }).ToArray(), true);
                break;
            default:
                s.Send("historicalTicks", reqId, times.Select(t => (t, q: inst.Quote(t))).Select(item => new HistoricalTick
                {
                    Time = item.t, Price = Math.Round((item.q.Bid + item.q.Ask) / 2, 6),
                }).ToArray(), true);
                break;
        }
    }

    private static void NoData(Session s, int reqId, Instrument inst, string exchange, string what)
        => s.Error(reqId, 162, $"Historical Market Data Service error message:HMDS query returned no data: {inst.LocalSymbol}@{exchange} {what}");

    private static Bar ToBar(BarBuilder bar, string time) => new()
    {
        Time = time, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume, Count = bar.Count, WAP = bar.Wap,
    };

    /// <summary>dateFormat 2: epoch seconds; otherwise "yyyyMMdd HH:mm:ss zone" in the instrument's zone.</summary>
    private static string Text(Instrument inst, long unix, int dateFormat) => dateFormat == 2
        ? unix.ToString(CultureInfo.InvariantCulture)
        : $"{inst.Trading.Format(unix, "yyyyMMdd HH:mm:ss")} {inst.Trading.ZoneId}";

    private static readonly Dictionary<string, long> Durations = new()
    {
        ["S"] = 1, ["D"] = 86400, ["W"] = 7 * 86400, ["M"] = 30 * 86400, ["Y"] = 365 * 86400,
    };

    private static readonly Dictionary<string, long> BarSizes = new()
    {
        ["sec"] = 1, ["secs"] = 1, ["min"] = 60, ["mins"] = 60, ["hour"] = 3600, ["hours"] = 3600, ["day"] = 86400, ["days"] = 86400,
    };

    /// <summary>"N unit", e.g. "3600 S" or "5 mins".</summary>
    private static bool TrySeconds(string text, Dictionary<string, long> units, out long seconds)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        seconds = parts.Length == 2 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out var n) && n > 0 && units.TryGetValue(parts[1], out var unit) ? n * unit : 0;
        return seconds > 0;
    }

    /// <summary>"" (the fallback), "yyyyMMdd-HH:mm:ss" (UTC), "yyyyMMdd HH:mm:ss" (instrument zone) or
    /// "yyyyMMdd HH:mm:ss zone" with an IANA zone id or UTC.</summary>
    internal static bool TryParseTime(string text, TimeZoneInfo zone, long fallback, out long unix)
    {
        unix = fallback;
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return true;
        if (parts.Length == 1)
        {
            var ok = DateTime.TryParseExact(parts[0], "yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc);
            unix = ok ? new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() : fallback;
            return ok;
        }

        if (!DateTime.TryParseExact($"{parts[0]} {parts[1]}", "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) return false;
        try { zone = parts.Length > 2 ? TimeZoneInfo.FindSystemTimeZoneById(parts[2]) : zone; }
        catch (TimeZoneNotFoundException) { return false; }
        unix = new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUnixTimeSeconds();
        return true;
    }
}
