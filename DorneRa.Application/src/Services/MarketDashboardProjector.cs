/*
 * Builds a dashboard snapshot by turning each configured indicator into one metric computed from
 * the current instrument runtime states. Metric checks the configuration, resolves the benchmark
 * and, for pair tiles, the source instrument through Resolve, then reads base-100 points through
 * Points. Ranking tiles apply Points to every stock measured against the benchmark and pick the
 * extreme gap. Feed-health tiles count subscribed instruments with a live, recent quote. Each
 * failure path returns the metric with a status and an explanation instead of values.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// One dashboard indicator. Blank numeric fields carry the precise reason stored in
/// Status and Detail; consumers must not interpret an unused default as zero.
/// </summary>
public sealed record MarketDashboardMetric(
    DashboardIndicatorDefinition Definition,
    MarketDashboardStatus Status,
    string Detail,
    string SourceKey = "",
    string BenchmarkKey = "",
    string AnchorId = "",
    decimal? Value = null,
    decimal? Low = null,
    decimal? High = null,
    DateTimeOffset? AsOfUtc = null,
    int EligibleCount = 0,
    int CandidateCount = 0);

public sealed record MarketDashboardSnapshot(
    DateTimeOffset PositionUtc,
    IReadOnlyList<MarketDashboardMetric> Metrics);

/// <summary>
/// Projects the dashboard tiles from the runtime states: relative-strength tiles read the base-100
/// points the runtime computed for the tile's pair and anchor, the strongest and weakest tiles rank
/// the stocks measured against the tile's benchmark, and feed health counts live quotes. A tile
/// that cannot be measured keeps its values blank and states why.
/// </summary>
public static class MarketDashboardProjector
{
    /// <summary>Base-100 points are minute points; one older than this is no current reading.</summary>
    private static readonly TimeSpan MaximumPointAge = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Used only by FeedHealth: a quote older than 30 seconds relative to the projection position
    /// is not counted as live.
    /// </summary>
    private static readonly TimeSpan MaximumQuoteAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Metrics keep the order of the layout's indicators; every tile reads the same states and
    /// position.
    /// </summary>
    public static MarketDashboardSnapshot Project(DashboardLayoutDocument dashboard,
        IReadOnlyList<InstrumentRuntimeState> states, DateTimeOffset positionUtc) =>
        new(positionUtc, dashboard.Indicators.Select(definition => Metric(definition, states, positionUtc)).ToArray());

    private static MarketDashboardMetric Metric(DashboardIndicatorDefinition definition,
        IReadOnlyList<InstrumentRuntimeState> states, DateTimeOffset now)
    {
        var kind = definition.MetricKind;
        // Feed health needs no instruments or anchor, so it is handled before the configuration
        // check that would otherwise reject it.
        if (kind == DashboardIndicatorMetricKind.FeedHealth) return FeedHealth(definition, states, now);
        var pair = kind is DashboardIndicatorMetricKind.RelativeStrengthDelta or DashboardIndicatorMetricKind.RelativeStrengthVelocity
            or DashboardIndicatorMetricKind.RelativeStrengthHighLow;
        // Undefined kind values are rejected here. The benchmark and anchor are required for every
        // other kind, the source only for pair kinds (&& binds tighter than ||).
        if (!Enum.IsDefined(kind) || string.IsNullOrWhiteSpace(definition.BenchmarkInstrumentKey) ||
            string.IsNullOrWhiteSpace(definition.AnchorId) || pair && string.IsNullOrWhiteSpace(definition.SourceInstrumentKey))
            return new(definition, MarketDashboardStatus.InvalidConfiguration, "The tile needs its instruments and base-100 anchor.");
        var (benchmark, benchmarkStatus) = Resolve(states, definition.BenchmarkInstrumentKey);
        if (benchmark is null) return new(definition, benchmarkStatus, $"Benchmark {definition.BenchmarkInstrumentKey}: {Describe(benchmarkStatus)}");
        // Every defined kind that is neither feed health nor a pair kind is treated as a ranking
        // tile.
        if (!pair) return Ranking(definition, states, benchmark, now);
        var (source, sourceStatus) = Resolve(states, definition.SourceInstrumentKey);
        if (source is null) return new(definition, sourceStatus, $"Source {definition.SourceInstrumentKey}: {Describe(sourceStatus)}");
        // Reported keys are the resolved stable keys, not the configured text, which may be a
        // TYPE:SYMBOL alias.
        var keys = (Source: source.Instrument.StableKey, Benchmark: benchmark.Instrument.StableKey);
        var (points, status, detail) = Points(source, benchmark, definition.AnchorId, now);
        if (status != MarketDashboardStatus.Ready)
            return new(definition, status, detail, keys.Source, keys.Benchmark, definition.AnchorId);
        // Points are sorted oldest first, so the last element is the newest common minute.
        var last = points[^1];
        if (kind == DashboardIndicatorMetricKind.RelativeStrengthVelocity)
        {
            // Velocity is the change of the gap over the last common minute, in points per minute.
            if (points.Count < 2)
                return new(definition, MarketDashboardStatus.InsufficientHistory, "Velocity needs two common base-100 minutes.",
                    keys.Source, keys.Benchmark, definition.AnchorId);
            var previous = points[^2];
            // Example: gap 1.5 at 10:04 and 2.5 at 10:05 gives (2.5 - 1.5) / 1 = 1.0 per minute;
            // with a gap of three minutes between them it is 1.0 / 3. Equal timestamps leave the
            // value blank rather than dividing by zero.
            var minutes = (decimal)(last.TimestampUtc - previous.TimestampUtc).TotalMinutes;
            return new(definition, MarketDashboardStatus.Ready, "Change of the base-100 gap per minute over the last common minute.",
                keys.Source, keys.Benchmark, definition.AnchorId, minutes <= 0m ? null : (last.Delta - previous.Delta) / minutes,
                AsOfUtc: last.TimestampUtc);
        }
        // High-low reports the latest gap as Value and the extremes over all points for this
        // anchor up to the position; any remaining pair kind is the plain delta.
        return kind == DashboardIndicatorMetricKind.RelativeStrengthHighLow
            ? new(definition, MarketDashboardStatus.Ready, "Lowest and highest base-100 gap of the market date.", keys.Source, keys.Benchmark,
                definition.AnchorId, last.Delta, points.Min(point => point.Delta), points.Max(point => point.Delta), last.TimestampUtc)
            : new(definition, MarketDashboardStatus.Ready, "Source base-100 minus benchmark base-100 at the last common minute.",
                keys.Source, keys.Benchmark, definition.AnchorId, last.Delta, AsOfUtc: last.TimestampUtc);
    }

    /// <summary>
    /// The strongest (or weakest) stock among those measured against the benchmark with the tile's
    /// anchor; only stocks with a current reading are eligible.
    /// </summary>
    private static MarketDashboardMetric Ranking(DashboardIndicatorDefinition definition,
        IReadOnlyList<InstrumentRuntimeState> states, InstrumentRuntimeState benchmark, DateTimeOffset now)
    {
        // Candidates are non-system stocks whose own configured benchmark is this benchmark,
        // compared by stable key regardless of case.
        var candidates = states.Where(state => !state.IsSystemInstrument &&
                state.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase) &&
                state.Indicators.BenchmarkInstrumentKey.Equals(benchmark.Instrument.StableKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Only candidates whose Points reading is Ready, meaning current and matching the anchor,
        // are eligible; other statuses are discarded without detail.
        var eligible = candidates.Select(state => (State: state, Reading: Points(state, benchmark, definition.AnchorId, now)))
            .Where(item => item.Reading.Status == MarketDashboardStatus.Ready)
            .Select(item => (item.State, Last: item.Reading.Points[^1]))
            .ToArray();
        // The empty-candidate check comes first so an unmeasured benchmark reads NoCandidates;
        // when candidates exist but none qualify, the tile reports StaleData whatever the
        // individual reasons were.
        if (candidates.Length == 0)
            return new(definition, MarketDashboardStatus.NoCandidates, "No stock is measured against this benchmark.",
                BenchmarkKey: benchmark.Instrument.StableKey, AnchorId: definition.AnchorId);
        if (eligible.Length == 0)
            return new(definition, MarketDashboardStatus.StaleData, "No candidate has a current base-100 reading with this anchor.",
                BenchmarkKey: benchmark.Instrument.StableKey, AnchorId: definition.AnchorId, CandidateCount: candidates.Length);
        // Any ranking kind other than the strongest one ranks the weakest.
        var strongest = definition.MetricKind == DashboardIndicatorMetricKind.StrongestRelativeStrength;
        // Equal gaps are broken by stable key, case-insensitively, so the chosen stock does not
        // depend on state order.
        var best = (strongest ? eligible.OrderByDescending(item => item.Last.Delta) : eligible.OrderBy(item => item.Last.Delta))
            .ThenBy(item => item.State.Instrument.StableKey, StringComparer.OrdinalIgnoreCase).First();
        return new(definition, MarketDashboardStatus.Ready,
            $"{best.State.Instrument.DisplaySymbol}: {(strongest ? "strongest" : "weakest")} base-100 gap against {benchmark.Instrument.DisplaySymbol}.",
            best.State.Instrument.StableKey, benchmark.Instrument.StableKey, definition.AnchorId, best.Last.Delta,
            AsOfUtc: best.Last.TimestampUtc, EligibleCount: eligible.Length, CandidateCount: candidates.Length);
    }

    /// <summary>Subscribed instruments, and those among them with a live quote under thirty seconds old.</summary>
    private static MarketDashboardMetric FeedHealth(DashboardIndicatorDefinition definition,
        IReadOnlyList<InstrumentRuntimeState> states, DateTimeOffset now)
    {
        var subscribed = states.Where(state => state.IsSubscribed).ToArray();
        if (subscribed.Length == 0)
            return new(definition, MarketDashboardStatus.NoCandidates, "No instrument is subscribed.");
        // A quote's own feed state overrides the instrument's status when present; a stale state
        // or a missing quote never counts.
        var live = subscribed.Count(state => !state.IsStale && state.Quote is { } quote &&
            (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live &&
            QuoteFreshness.Fresh(quote.TimestampUtc, now, MaximumQuoteAge));
        // Example: 3 live of 4 subscribed gives Value 75; decimal division keeps fractions such as
        // 66.67 for 2 of 3.
        return new(definition, MarketDashboardStatus.Ready, $"{live} of {subscribed.Length} subscribed quotes are live and current.",
            Value: 100m * live / subscribed.Length, AsOfUtc: now, EligibleCount: live, CandidateCount: subscribed.Length);
    }

    /// <summary>
    /// The runtime's base-100 points of the source against this benchmark and anchor, oldest first,
    /// when the last one is current.
    /// </summary>
    private static (IReadOnlyList<RelativeStrengthPoint> Points, MarketDashboardStatus Status, string Detail) Points(
        InstrumentRuntimeState source, InstrumentRuntimeState benchmark, string anchorId, DateTimeOffset now)
    {
        var indicators = source.Indicators;
        // The source's runtime must be configured for this benchmark, base-100 trend and anchor;
        // otherwise the runtime's own status text is used when it has one.
        if (!indicators.BenchmarkInstrumentKey.Equals(benchmark.Instrument.StableKey, StringComparison.OrdinalIgnoreCase) ||
            !indicators.MainTrendUsesBase100 || !indicators.RelativeStrengthAnchorId.Equals(anchorId, StringComparison.OrdinalIgnoreCase))
            return ([], MarketDashboardStatus.MissingAnchor, string.IsNullOrWhiteSpace(indicators.RelativeStrengthStatus)
                ? $"No base-100 reading against {benchmark.Instrument.DisplaySymbol} with anchor {anchorId}."
                : indicators.RelativeStrengthStatus);
        // Points after the position are excluded, so a projection at an earlier position ignores
        // later minutes.
        var points = indicators.RelativeStrengthPoints
            .Where(point => point.AnchorId.Equals(anchorId, StringComparison.OrdinalIgnoreCase) && point.TimestampUtc <= now)
            .OrderBy(point => point.TimestampUtc).ToArray();
        if (points.Length == 0) return ([], MarketDashboardStatus.NoAlignedBars, "No common base-100 minute yet.");
        // Example: last point at 10:00:00 and position 10:01:45 is 105 seconds old, above 90, so
        // stale; exactly 90 seconds is still current.
        if (now - points[^1].TimestampUtc > MaximumPointAge)
            return ([], MarketDashboardStatus.StaleData, $"The last common base-100 minute is older than {MaximumPointAge.TotalSeconds:0} seconds.");
        return (points, MarketDashboardStatus.Ready, "");
    }

    /// <summary>
    /// An exact stable key wins; otherwise a "TYPE:SYMBOL" key names the instruments of that type
    /// whose symbol or trading class matches, and must name exactly one.
    /// </summary>
    private static (InstrumentRuntimeState? State, MarketDashboardStatus Status) Resolve(
        IReadOnlyList<InstrumentRuntimeState> states, string key)
    {
        // The first case-insensitive match on the trimmed stable key is taken, even if several
        // states share it.
        var exact = states.FirstOrDefault(state => state.Instrument.StableKey.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return (exact, MarketDashboardStatus.Ready);
        // A key without exactly one colon yields no matches and therefore MissingInstrument.
        var parts = key.Trim().Split(':');
        var matches = parts.Length != 2 ? [] : states.Where(state =>
            state.Instrument.SecurityType.Equals(parts[0], StringComparison.OrdinalIgnoreCase) &&
            (state.Instrument.Symbol.Equals(parts[1], StringComparison.OrdinalIgnoreCase) ||
             state.Instrument.TradingClass.Equals(parts[1], StringComparison.OrdinalIgnoreCase))).ToArray();
        // Several matches are refused instead of guessed, since symbol and trading class can both
        // match different contracts.
        return matches.Length switch
        {
            1 => (matches[0], MarketDashboardStatus.Ready),
            0 => (null, MarketDashboardStatus.MissingInstrument),
            _ => (null, MarketDashboardStatus.AmbiguousInstrument)
        };
    }

    /// <summary>
    /// Only called for the two failing Resolve statuses, so anything but ambiguity reads as no
    /// match.
    /// </summary>
    private static string Describe(MarketDashboardStatus status) => status == MarketDashboardStatus.AmbiguousInstrument
        ? "several loaded instruments match; choose one contract."
        : "no loaded instrument matches.";
}
