namespace DorneRa.Domain;

/// <summary>
/// One instrument and its per-instrument quote preferences captured for a recording. The
/// recording is self-describing: it carries everything the engine needs to rebuild context views
/// deterministically at read time, with no external context argument.
/// </summary>
/// <param name="Instrument">The resolved tradable contract being recorded.</param>
/// <param name="Preferences">Per-instrument quote view (layout/price style/session/zoom).</param>
/// <param name="Benchmarks">
/// Ratio benchmark relations that involve this instrument as the numerator or denominator,
/// captured at recording start.
/// </param>
/// <param name="IsSystemInstrument">
/// Marks the fixed system instrument. Captured explicitly so an operator can tell system-wide
/// data from watchlist-specific data.
/// </param>
/// <param name="RuntimeStatus">
/// Action-time process state for missing/reconnecting/quote/bars/tape/depth. Optional for old
/// recordings. Comparison materialization must show these facts as of each observation, so do
/// not collapse them into a mutable latest snapshot before replay.
/// </param>
public sealed record ReplayInstrument(
    ResolvedInstrument Instrument,
    QuotePreferences Preferences,
    IReadOnlyList<BenchmarkRelation>? Benchmarks = null,
    bool IsSystemInstrument = false,
    ReplayRuntimeStatus? RuntimeStatus = null);
