namespace DorneRa.Domain;

public sealed record InstrumentAcquisitionFeedPlan(bool QuotesEnabled, bool BarsEnabled, bool PrecisionEnabled);

/// <summary>Resolves per-instrument acquisition phases and feed switches from the configured session schedule.</summary>
public static class InstrumentAcquisitionHours
{
    /// <summary>
    /// Quotes follow the phase under the chosen preference, but precision collection also switches
    /// them on.
    /// </summary>
    public static InstrumentAcquisitionFeedPlan ResolveFeeds(
        ResolvedInstrument instrument,
        QuoteFeedPreferences feeds,
        DateTimeOffset now)
    {
        var basePhase = Resolve(instrument, feeds, now);
        // Precision is judged against the extended schedule even when the preference is liquid
        // hours, so it can run outside regular hours and then forces quotes on as well.
        var precision = feeds.TransactionPrecisionEnabled
                        && BarsEnabled(Resolve(instrument, feeds with { ExtendedSessionEnabled = true }, now));
        return new InstrumentAcquisitionFeedPlan(QuotesEnabled(basePhase) || precision, BarsEnabled(basePhase),
                                                 precision);
    }

    /// <summary>
    /// Keep this in step with Schedule so the reported name matches the schedule actually used.
    /// </summary>
    public static string Name(QuoteFeedPreferences feeds) =>
        feeds.ExtendedSessionEnabled ? "TradingHours" : "LiquidHours";

    public static string Schedule(ResolvedInstrument instrument, QuoteFeedPreferences feeds) =>
        feeds.ExtendedSessionEnabled ? instrument.TradingHours : instrument.LiquidHours;

    /// <summary>
    /// When extended hours cannot be recovered for the instrument, the liquid hours are reported within the
    /// trading hours; otherwise the regular schedule is used.
    /// </summary>
    public static string RecoverySchedule(ResolvedInstrument instrument, QuoteFeedPreferences feeds) =>
        feeds.ExtendedSessionEnabled && !InstrumentSessionCalendar.RecoversExtendedHours(instrument)
            ? instrument.LiquidHours + "|within|" + instrument.TradingHours
            : Schedule(instrument, feeds);

    public static AcquisitionPhase Resolve(ResolvedInstrument instrument, QuoteFeedPreferences feeds, DateTimeOffset now)
    {
        var zone = MarketSessionResolver.ResolveTimeZone(instrument.TimeZoneId);
        var schedule = Schedule(instrument, feeds);
        // A missing zone or schedule yields Unknown, which keeps quotes and bars running rather
        // than stopping collection.
        if (zone is null || string.IsNullOrWhiteSpace(schedule))
            return AcquisitionPhase.Unknown;

        // Both window sets are built on every call whichever preference is active, because the
        // liquid path needs the trading windows too.
        var calendar = new InstrumentSessionCalendar(instrument);
        var liquid = calendar.LiquidWindows;
        var trading = calendar.TradingWindows;
        var active = feeds.ExtendedSessionEnabled ? trading : liquid;
        // Windows are half-open: a time equal to EndUtc is already outside.
        if (active.Any(w => now >= w.StartUtc && now < w.EndUtc))
            return AcquisitionPhase.Open;

        // Extended mode has no Armed or PreOpen phase; outside its windows the result is Closed,
        // or Unknown when the calendar cannot place the time.
        if (feeds.ExtendedSessionEnabled)
            return calendar.Contains(feeds, now) is null ? AcquisitionPhase.Unknown : AcquisitionPhase.Closed;

        // Liquid windows still ahead that start inside the trading window now running, i.e. the
        // gap between an extended open and the regular open. Outside any trading window this set
        // is empty.
        var future = liquid.Where(w => w.StartUtc > now && trading.Any(t => now >= t.StartUtc && now < t.EndUtc
                                                                           && w.StartUtc >= t.StartUtc
                                                                           && w.StartUtc < t.EndUtc)).ToArray();
        // Within one minute of a liquid open the phase becomes Armed so bars are already running
        // at the open. For an open at 09:30, Armed starts at 09:29:00.
        if (future.Any(w => now >= w.StartUtc.AddMinutes(-1)))
            return AcquisitionPhase.Armed;
        // Earlier in the same extended window only quotes run (PreOpen).
        if (future.Length > 0)
            return AcquisitionPhase.PreOpen;
        return calendar.Contains(feeds, now) is null ? AcquisitionPhase.Unknown : AcquisitionPhase.Closed;
    }

    /// <summary>Quotes run in every phase but Closed; bars run while Open, Armed or Unknown.</summary>
    public static bool QuotesEnabled(AcquisitionPhase phase) => phase is not AcquisitionPhase.Closed;
    public static bool BarsEnabled(AcquisitionPhase phase) =>
        phase is AcquisitionPhase.Open or AcquisitionPhase.Armed or AcquisitionPhase.Unknown;
}

/// <summary>
/// Contract identity and metadata resolved before acquisition registration.
/// </summary>
public sealed record ResolvedInstrument
{
    public string PersistenceKey { get; init; } = string.Empty;
    public int ConId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string DisplaySymbol { get; init; } = string.Empty;
    public string LocalSymbol { get; init; } = string.Empty;
    public string TradingClass { get; init; } = string.Empty;
    public string SecurityType { get; init; } = "STK";
    public string Exchange { get; init; } = "SMART";
    public string PrimaryExchange { get; init; } = string.Empty;
    public string Currency { get; init; } = "USD";
    public string Multiplier { get; init; } = string.Empty;
    /// <summary>Can be a contract month or an expiry date.</summary>
    public string LastTradeDateOrContractMonth { get; init; } = string.Empty;
    public string ContractMonth { get; init; } = string.Empty;
    public string RealExpirationDate { get; init; } = string.Empty;
    public string TimeZoneId { get; init; } = string.Empty;
    public string TradingHours { get; init; } = string.Empty;
    public string LiquidHours { get; init; } = string.Empty;
    /// <summary>Contract-details minimum increment. 0 when missing or unassigned.</summary>
    public decimal MinTick { get; init; }
    /// <summary>Venue tick/display rules. Absent when they could not be resolved.</summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ContractPriceRule? PriceRule { get; init; }
    public string LongName { get; init; } = string.Empty;
    public string Industry { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Subcategory { get; init; } = string.Empty;
    /// <summary>Provenance marker for the session schedule; omitted from JSON when null.</summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionScheduleSource { get; init; }

    /// <summary>Observed session schedule evidence; omitted from JSON when null.</summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionScheduleEvidence { get; init; }

    /// <summary>Session/catalog identity: persistence key, then fully identifying contract metadata.</summary>
    public string StableKey
    {
        get
        {
            // A non-blank persistence key takes priority over the metadata so identity survives
            // metadata changes.
            if (!string.IsNullOrWhiteSpace(PersistenceKey))
                return PersistenceKey.Trim().ToUpperInvariant();
            // For example "STK:SPY:SMART:USD:ARCA". An empty primary exchange leaves a trailing
            // colon, because Trim removes only whitespace.
            return $"{SecurityType}:{DisplaySymbol}:{Exchange}:{Currency}:{PrimaryExchange}".Trim().ToUpperInvariant();
        }
    }

    /// <summary>Exchange, followed by the primary listing when it differs, e.g. SMART/ARCA.</summary>
    public string MarketCode => !string.IsNullOrWhiteSpace(PrimaryExchange)
                             && !PrimaryExchange.Equals(Exchange, StringComparison.OrdinalIgnoreCase)
        ? Exchange + "/" + PrimaryExchange
        : Exchange;

    /// <summary>
    /// Only the symbol fields are set; type, exchange and currency keep their STK, SMART and USD
    /// defaults, and the key falls back to the metadata form.
    /// </summary>
    public static ResolvedInstrument CreateLookupSeed(string symbol) => new()
    {
        Symbol = symbol.Trim().ToUpperInvariant(), DisplaySymbol = symbol.Trim().ToUpperInvariant(),
    };
}

/// <summary>
/// Associates one source instrument with its benchmark instrument.
/// </summary>
public sealed record BenchmarkRelation
{
    /// <summary>
    /// Keys are expected to match StableKey values of the related instruments.
    /// </summary>
    public string SourceInstrumentKey { get; init; } = string.Empty;
    public string BenchmarkInstrumentKey { get; init; } = string.Empty;
    public string BenchmarkDisplaySymbol { get; init; } = string.Empty;
}
