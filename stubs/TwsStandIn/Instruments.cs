// Stand-in for TWS's contract database and for the market itself: the instrument table shipped
// beside the program (tws-standin-instruments.json), futures roots expanded into their coming
// months, trading and liquid hours from weekday templates, and one seeded random walk per
// instrument. Prices are a pure function of the second, so live ticks, bars, history and fills agree.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using IBApi;

namespace TwsStandIn;

internal sealed class TableFile
{
    public AccountSpec Account { get; set; } = new();
    public Dictionary<string, double> Fx { get; set; } = [];
    public Dictionary<int, double[][]> MarketRules { get; set; } = [];
    public Dictionary<string, SessionSpec> Sessions { get; set; } = [];
    public List<InstrumentSpec> Instruments { get; set; } = [];
}

internal sealed class AccountSpec
{
    public string BaseCurrency { get; set; } = "EUR";
    public Dictionary<string, double> Cash { get; set; } = [];
}

internal sealed class SessionSpec
{
    public string TimeZone { get; set; } = "UTC";
    public string Trading { get; set; } = "";
    public string Liquid { get; set; } = "";
}

internal sealed class InstrumentSpec
{
    public int ConId { get; set; }
    public string Symbol { get; set; } = "";
    public string SecType { get; set; } = "STK";
    public string Exchange { get; set; } = "";
    public string PrimaryExch { get; set; } = "";
    public string ValidExchanges { get; set; } = "";
    public string Currency { get; set; } = "USD";
    public string LongName { get; set; } = "";
    public string Industry { get; set; } = "";
    public string Category { get; set; } = "";
    public string Subcategory { get; set; } = "";
    public string Sessions { get; set; } = "";
    public int MarketRule { get; set; }
    public double Price { get; set; }
    public double Vol { get; set; } = 0.012;
    public decimal Lot { get; set; } = 1;
    public int MaxLots { get; set; } = 10;
    public double Activity { get; set; } = 0.5;
    public string[] Derivatives { get; set; } = [];
    public string Listed { get; set; } = "2000-01-03";
    public string? Walk { get; set; }
    public double Margin { get; set; } = 0.25;
    /// <summary>Per unit, rate of the traded value, minimum.</summary>
    public double[] Commission { get; set; } = [0, 0, 0];
    // Futures roots only.
    public int ConIdBase { get; set; }
    public string TradingClass { get; set; } = "";
    public string LocalPrefix { get; set; } = "";
    public string Multiplier { get; set; } = "";
    public string Months { get; set; } = "";
    public int Count { get; set; } = 3;
    public string Expiry { get; set; } = "";
    public double Carry { get; set; }
    public int UnderConId { get; set; }

    public InstrumentSpec Copy() => (InstrumentSpec)MemberwiseClone();
}

internal readonly record struct Tick(long Time, double Price, decimal Size);

/// <summary>Weekly windows such as "Mon-Fri 0900-1730" or "Sun-Thu 1700-1600" (ending the next day),
/// several parts separated by ';'. Times are local to the zone; results are Unix seconds.</summary>
internal sealed class Sessions
{
    private static readonly string[] DayNames = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
    private readonly List<(bool[] Days, int Start, int End)> _parts = [];
    private readonly ConcurrentDictionary<DateOnly, (long Start, long End)[]> _days = new();

    /// <summary>
    /// Windows come only from the weekly template, so exchange holidays and shortened days stay
    /// open here, whereas TWS's trading and liquid hours mark such dates CLOSED or short.
    /// </summary>
    public Sessions(string zoneId, string template)
    {
        (ZoneId, Zone) = (zoneId, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
        foreach (var part in template.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fields = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var days = new bool[7];
            foreach (var range in fields[0].Split(','))
            {
                var ends = range.Split('-');
                int first = Array.IndexOf(DayNames, ends[0]), last = Array.IndexOf(DayNames, ends[^1]);
                for (var day = first; ; day = (day + 1) % 7) { days[day] = true; if (day == last) break; }
            }

            var times = fields[1].Split('-');
            _parts.Add((days, Minutes(times[0]), Minutes(times[1])));
        }
    }

    public string ZoneId { get; }
    public TimeZoneInfo Zone { get; }

    private static int Minutes(string hhmm) => int.Parse(hhmm[..2], CultureInfo.InvariantCulture) * 60 + int.Parse(hhmm[2..], CultureInfo.InvariantCulture);

    public DateOnly LocalDate(long unix) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unix), Zone).DateTime);

    public long ToUnix(DateTime local)
    {
        if (Zone.IsInvalidTime(local)) local = local.AddHours(1);
        return new DateTimeOffset(local, Zone.GetUtcOffset(local)).ToUnixTimeSeconds();
    }

    public string Format(long unix, string pattern) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unix), Zone).ToString(pattern, CultureInfo.InvariantCulture);

    /// <summary>Windows that start on this local date; an end at or before the start is on the next day.</summary>
    public (long Start, long End)[] Day(DateOnly date) => _days.GetOrAdd(date, d =>
    [
        .. _parts.Where(part => part.Days[(int)d.DayOfWeek]).Select(part =>
        {
            var midnight = d.ToDateTime(TimeOnly.MinValue);
            return (ToUnix(midnight.AddMinutes(part.Start)), ToUnix(midnight.AddMinutes(part.End + (part.End <= part.Start ? 1440 : 0))));
        }).OrderBy(window => window.Item1),
    ]);

    /// <summary>Windows overlapping [from, to), in time order.</summary>
    public List<(long Start, long End)> Between(long from, long to)
    {
        List<(long, long)> result = [];
        for (var date = LocalDate(from).AddDays(-1); date <= LocalDate(to); date = date.AddDays(1))
            result.AddRange(Day(date).Where(window => window.End > from && window.Start < to));
        return result;
    }

    public bool IsOpen(long unix) => Between(unix, unix + 1).Count > 0;

    /// <summary>IB's form, "yyyyMMdd:HHmm-yyyyMMdd:HHmm;yyyyMMdd:CLOSED;...".</summary>
    public string Hours(DateOnly from, int days) => string.Join(';', Enumerable.Range(0, days).Select(from.AddDays).Select(date =>
        Day(date) is { Length: > 0 } windows
            ? string.Join(';', windows.Select(w => $"{Format(w.Start, "yyyyMMdd:HHmm")}-{Format(w.End, "yyyyMMdd:HHmm")}"))
            : $"{date:yyyyMMdd}:CLOSED"));
}

/// <summary>One tradable (or index) contract and its walk.</summary>
internal sealed class Instrument
{
    // Time scales of the walk, 2^2 s to 2^20 s (about 12 days).
    private static readonly int[] Shifts = [2, 5, 8, 11, 14, 17, 20];
    private readonly double[] _amplitudes;
    private readonly ulong _walkKey, _tapeKey;

    public Instrument(InstrumentSpec spec, int seed, Sessions trading, Sessions liquid, PriceIncrement[] rule)
    {
        (Spec, Trading, Liquid, Rule, IsIndex) = (spec, trading, liquid, rule, spec.SecType == "IND");
        _walkKey = Key(seed, spec.Walk ?? spec.Symbol);
        _tapeKey = Key(seed, spec.Symbol + spec.ConId);
        _amplitudes = [.. Shifts.Select(shift => 1.25 * spec.Vol * Math.Sqrt((1L << shift) / 86400.0))];
        Listed = trading.ToUnix(DateTime.ParseExact(spec.Listed, "yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public InstrumentSpec Spec { get; }
    public Sessions Trading { get; }
    public Sessions Liquid { get; }
    public PriceIncrement[] Rule { get; }
    public int ConId => Spec.ConId;
    public bool IsIndex { get; }
    public double Multiplier => double.TryParse(Spec.Multiplier, CultureInfo.InvariantCulture, out var m) && m > 0 ? m : 1;
    public string TradeExchange => Spec.PrimaryExch.Length > 0 ? Spec.PrimaryExch : Spec.Exchange;
    public string LocalSymbol { get; init; } = "";
    public string Expiry { get; init; } = "";
    public double BasePrice { get; init; }
    public long Listed { get; init; }
    public long Expires { get; init; } = long.MaxValue;

    public static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    public static ulong Key(int seed, string text) => text.Aggregate(Mix((ulong)seed), (hash, c) => Mix(hash ^ c));
    private static double Unit(ulong key, long a, long b = 0) => (Mix(key ^ Mix((ulong)a * 31 + (ulong)b)) >> 11) * (1.0 / (1UL << 53));
    public ulong Hash(long a, long b) => Mix(_tapeKey ^ Mix((ulong)a * 31 + (ulong)b));

    /// <summary>Value noise over several time scales, each scaled as a random walk's step. A
    /// cache keeps the lattice values while a caller walks through consecutive seconds.</summary>
    public double Mid(long t, WalkCache? cache = null)
    {
        cache ??= new WalkCache();
        double sum = 0;
        for (var k = 0; k < Shifts.Length; k++)
        {
            long cell = t >> Shifts[k];
            if (cache.Cells[k] != cell)
                (cache.Cells[k], cache.A[k], cache.B[k]) = (cell, Unit(_walkKey, cell, k) * 2 - 1, Unit(_walkKey, cell + 1, k) * 2 - 1);
            double f = (t & ((1L << Shifts[k]) - 1)) / (double)(1L << Shifts[k]);
            sum += (cache.A[k] + (cache.B[k] - cache.A[k]) * f) * _amplitudes[k];
        }

        return BasePrice * Math.Exp(sum);
    }

    public sealed class WalkCache
    {
        public readonly long[] Cells = [.. Shifts.Select(_ => -1L)];
        public readonly double[] A = new double[Shifts.Length], B = new double[Shifts.Length];
    }

    public double Increment(double price)
    {
        var increment = Rule[0].Increment;
        foreach (var row in Rule)
            if (row.LowEdge <= price) increment = row.Increment;
        return increment;
    }

    public double Round(double price) => Math.Round(Math.Round(price / Increment(price)) * Increment(price), 6);

    public (double Bid, double Ask) Quote(long t, WalkCache? cache = null)
    {
        var mid = Mid(t, cache);
        if (IsIndex) return (Math.Round(mid, 2), Math.Round(mid, 2));
        var increment = Increment(mid);
        var bid = Math.Round(Math.Floor(mid / increment) * increment, 6);
        return (bid, Math.Round(bid + increment, 6));
    }

    public decimal QuoteSize(long t, int level, int side)
        => Spec.Lot * (1 + (int)(Unit(_tapeKey, t / (level + 1), level * 2 + side + 100) * Spec.MaxLots * (level + 2)));

    public bool IsOpen(long t) => t >= Listed && t < Expires && Trading.IsOpen(t);

    /// <summary>The trade printed in second t, if any (the caller knows the market is open). Index
    /// values print every second with no size.</summary>
    public Tick? TradeAt(long t, WalkCache? cache = null)
    {
        if (IsIndex) return new Tick(t, Quote(t, cache).Bid, 0);
        if (Unit(_tapeKey, t, 1) >= Spec.Activity) return null;
        var (bid, ask) = Quote(t, cache);
        var size = Spec.Lot * (1 + (int)(Math.Pow(Unit(_tapeKey, t, 2), 3) * Spec.MaxLots));
        return new Tick(t, (Hash(t, 3) & 1) == 0 ? ask : bid, size);
    }

    /// <summary>The second-by-second series that bars are built from: trades, or quotes sampled each open second.</summary>
    public IEnumerable<Tick> Samples(string whatToShow, long from, long to, bool regularHours)
    {
        from = Math.Max(from, Listed);
        to = Math.Min(to, Expires);
        if (from >= to) yield break;
        var cache = new WalkCache();
        foreach (var (start, end) in (regularHours ? Liquid : Trading).Between(from, to))
        {
            for (var t = Math.Max(start, from); t < Math.Min(end, to); t++)
            {
                if (whatToShow == "TRADES")
                {
                    if (TradeAt(t, cache) is { } trade) yield return trade;
                    continue;
                }

                var (bid, ask) = Quote(t, cache);
                yield return new Tick(t, whatToShow == "BID" ? bid : whatToShow == "ASK" ? ask : Math.Round((bid + ask) / 2, 6), 0);
            }
        }
    }

    /// <summary>The last trade before <paramref name="before"/>, looking back up to ten days.</summary>
    public Tick? LastTrade(long before)
    {
        var cache = new WalkCache();
        foreach (var (start, end) in Enumerable.Reverse(Trading.Between(before - 10 * 86400, before)))
            for (var t = Math.Min(end, Math.Min(before, Expires)) - 1; t >= Math.Max(start, Listed); t--)
                if (TradeAt(t, cache) is { } trade) return trade;
        return null;
    }

    /// <summary>Mark price: the midpoint now, or at the last open second.</summary>
    public double Mark(long now)
    {
        if (!IsOpen(now) && Trading.Between(now - 10 * 86400, now).LastOrDefault() is { End: > 0 } last)
            now = Math.Min(last.End, Expires) - 1;
        var (bid, ask) = Quote(now);
        return (bid + ask) / 2;
    }

    public Contract Contract(string? exchange = null) => new()
    {
        ConId = ConId,
        Symbol = Spec.Symbol,
        SecType = Spec.SecType,
        LastTradeDateOrContractMonth = Expiry,
        Multiplier = Spec.Multiplier,
        Exchange = exchange ?? Spec.Exchange,
        PrimaryExch = Spec.PrimaryExch,
        Currency = Spec.Currency,
        LocalSymbol = LocalSymbol,
        TradingClass = Spec.TradingClass,
    };

    /// <summary>
    /// Fields not set here, such as OrderTypes, keep their defaults, while TWS fills them from its
    /// contract record. MarketRuleIds repeats one rule for every valid exchange, where TWS may give
    /// a different rule per exchange.
    /// </summary>
    public ContractDetails Details(string exchange, long now)
    {
        var exchanges = Spec.ValidExchanges.Split(',');
        var today = Trading.LocalDate(now);
        return new ContractDetails
        {
            Contract = Contract(exchange),
            MarketName = Spec.TradingClass.Length > 0 ? Spec.TradingClass : Spec.Symbol,
            MinTick = Rule.Min(row => row.Increment),
            ValidExchanges = Spec.ValidExchanges,
            MarketRuleIds = string.Join(',', exchanges.Select(_ => Spec.MarketRule)),
            LongName = Spec.LongName,
            ContractMonth = Expiry.Length >= 6 ? Expiry[..6] : "",
            RealExpirationDate = Expiry,
            Industry = Spec.Industry,
            Category = Spec.Category,
            Subcategory = Spec.Subcategory,
            TimeZoneId = Trading.ZoneId,
            TradingHours = Trading.Hours(today.AddDays(-1), 8),
            LiquidHours = Liquid.Hours(today.AddDays(-1), 8),
            UnderConId = Spec.UnderConId,
        };
    }
}

internal sealed class InstrumentTable
{
    private const string MonthCodes = "FGHJKMNQUVXZ";

    public InstrumentTable(string path, int seed, bool alwaysOpen, DateTime todayUtc)
    {
        File = JsonSerializer.Deserialize<TableFile>(System.IO.File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException($"Empty instrument table {path}.");
        foreach (var spec in File.Instruments)
        {
            var sessions = File.Sessions[spec.Sessions];
            var trading = new Sessions(sessions.TimeZone, alwaysOpen ? "Sun-Sat 0000-0000" : sessions.Trading);
            var liquid = new Sessions(sessions.TimeZone, alwaysOpen ? "Sun-Sat 0000-0000" : sessions.Liquid);
            var rule = MarketRule(spec.MarketRule) ?? throw new InvalidDataException($"{spec.Symbol}: unknown market rule {spec.MarketRule}.");
            if (spec.SecType != "FUT")
            {
                All.Add(new Instrument(spec, seed, trading, liquid, rule) { LocalSymbol = spec.Symbol, BasePrice = spec.Price });
                continue;
            }

            var first = new DateOnly(todayUtc.Year, todayUtc.Month, 1);
            var months = Enumerable.Range(0, 24).Select(first.AddMonths)
                .Where(month => spec.Months.Contains(MonthCodes[month.Month - 1]))
                .Select(month => (Month: month, Expiry: ExpiryOf(spec.Expiry, month)))
                .Where(item => item.Expiry >= DateOnly.FromDateTime(todayUtc))
                .Take(spec.Count);
            foreach (var (month, expiry) in months)
            {
                var contract = spec.Copy();
                contract.ConId = spec.ConIdBase + month.Year % 100 * 100 + month.Month;
                var monthsAhead = (month.Year - first.Year) * 12 + month.Month - first.Month + 1;
                All.Add(new Instrument(contract, seed, trading, liquid, rule)
                {
                    LocalSymbol = $"{spec.LocalPrefix}{MonthCodes[month.Month - 1]}{month.Year % 10}",
                    Expiry = expiry.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    BasePrice = spec.Price * (1 + spec.Carry * monthsAhead),
                    Listed = trading.ToUnix(expiry.AddMonths(-18).ToDateTime(TimeOnly.MinValue)),
                    Expires = trading.ToUnix(expiry.AddDays(1).ToDateTime(TimeOnly.MinValue)),
                });
            }
        }
    }

    public TableFile File { get; }
    public List<Instrument> All { get; } = [];

    public PriceIncrement[]? MarketRule(int id)
        => File.MarketRules.TryGetValue(id, out var rows) ? [.. rows.Select(row => new PriceIncrement { LowEdge = row[0], Increment = row[1] })] : null;

    /// <summary>
    /// Expiry dates step back over weekends only, so a holiday is not skipped as it is for a real
    /// contract's last trading day.
    /// </summary>
    private static DateOnly ExpiryOf(string rule, DateOnly month)
    {
        var parts = rule.Split(':');
        var date = parts[0] switch
        {
            "third-friday" => month.AddDays((12 - (int)month.DayOfWeek) % 7 + 14),
            "day" => month.AddDays(int.Parse(parts[1], CultureInfo.InvariantCulture) - 1),
            "prev-day" => month.AddMonths(-1).AddDays(int.Parse(parts[1], CultureInfo.InvariantCulture) - 1),
            _ => throw new InvalidDataException($"Unknown expiry rule {rule}."),
        };
        while (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) date = date.AddDays(-1);
        return date;
    }

    /// <summary>Every instrument the contract describes, with the exchange it is routed to. Empty
    /// fields match anything; a ConId, Symbol or LocalSymbol is needed.</summary>
    public List<(Instrument Instrument, string Exchange)> Match(Contract c)
    {
        List<(Instrument, string)> result = [];
        // SecIdType and SecId are never read, so a contract identified only by an ISIN or similar
        // id matches nothing here, while TWS resolves it.
        if (c.ConId <= 0 && string.IsNullOrWhiteSpace(c.Symbol) && string.IsNullOrWhiteSpace(c.LocalSymbol)) return result;
        foreach (var inst in All)
        {
            var spec = inst.Spec;
            if ((c.ConId > 0 && c.ConId != inst.ConId) || !Same(c.Symbol, spec.Symbol) || !Same(c.SecType, spec.SecType) || !Same(c.Currency, spec.Currency)
                || !Same(c.PrimaryExch, inst.TradeExchange) || !Same(c.TradingClass, spec.TradingClass) || !Same(c.LocalSymbol, inst.LocalSymbol)
                || (!string.IsNullOrWhiteSpace(c.Multiplier) && Math.Abs(double.Parse(c.Multiplier, CultureInfo.InvariantCulture) - inst.Multiplier) > 1e-9)
                || (!string.IsNullOrWhiteSpace(c.LastTradeDateOrContractMonth) && !inst.Expiry.StartsWith(c.LastTradeDateOrContractMonth.Trim(), StringComparison.Ordinal)))
                continue;
            var exchange = string.IsNullOrWhiteSpace(c.Exchange) ? spec.Exchange : c.Exchange.Trim().ToUpperInvariant();
            if (spec.ValidExchanges.Split(',').Contains(exchange)) result.Add((inst, exchange));
        }

        return result;
    }

    private static bool Same(string? asked, string value) => string.IsNullOrWhiteSpace(asked) || asked.Trim().Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Stocks and indices whose symbol starts with the pattern or whose name contains it.</summary>
    public ContractDescription[] Search(string pattern)
    {
        pattern = pattern.Trim();
        if (pattern.Length == 0) return [];
        return
        [
            .. All.Where(inst => inst.Spec.SecType is "STK" or "IND")
                .Select(inst => (inst, rank: inst.Spec.Symbol.Equals(pattern, StringComparison.OrdinalIgnoreCase) ? 0
                    : inst.Spec.Symbol.StartsWith(pattern, StringComparison.OrdinalIgnoreCase) ? 1
                    : inst.Spec.LongName.Contains(pattern, StringComparison.OrdinalIgnoreCase) ? 2 : 3))
                .Where(item => item.rank < 3)
                .OrderBy(item => item.rank).ThenBy(item => item.inst.Spec.Symbol, StringComparer.Ordinal)
                .Select(item => new ContractDescription
                {
                    Contract = new Contract
                    {
                        ConId = item.inst.ConId,
                        Symbol = item.inst.Spec.Symbol,
                        SecType = item.inst.Spec.SecType,
                        PrimaryExch = item.inst.TradeExchange,
                        Currency = item.inst.Spec.Currency,
                        Description = item.inst.Spec.LongName,
                    },
                    DerivativeSecTypes = item.inst.Spec.Derivatives,
                }),
        ];
    }
}
