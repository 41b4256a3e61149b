/*
 * Caches a single evaluation result together with the exact inputs that produced it. A caller
 * checks Matches, reuses Result on a hit, and otherwise computes and calls Store. Store replaces
 * the only entry.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class VolumeEvaluationMemo
{
    private ResolvedInstrument? _instrument;
    private IReadOnlyList<RealtimeBarSnapshot>? _bars;
    private IReadOnlyList<HistoricalBarSnapshot>? _historicalBars;
    private IReadOnlyList<VerifiedEmptyMarketInterval>? _verifiedEmpty;
    private IntradayRealtimeBarBackfillWindow _window;
    private MarketSessionState _sessionState;
    /// <summary>
    /// Reading Result before any Store yields the Empty snapshot, not a computed one.
    /// </summary>
    internal ReconstructedVolumeSnapshot Result { get; private set; } = ReconstructedVolumeSnapshot.Empty;

    internal bool Matches(
        ResolvedInstrument instrument,
        IReadOnlyList<RealtimeBarSnapshot> bars,
        IReadOnlyList<HistoricalBarSnapshot> historicalBars,
        IReadOnlyList<VerifiedEmptyMarketInterval> verifiedEmpty,
        IntradayRealtimeBarBackfillWindow window,
        MarketSessionState sessionState)
    {
        // Before the first Store, _instrument is null, so this always misses. Instrument and lists
        // are compared by reference, so an equal but different list object is a miss.
        return _instrument is not null
            && ReferenceEquals(_instrument, instrument)
            && ReferenceEquals(_bars, bars)
            && ReferenceEquals(_historicalBars, historicalBars)
            && ReferenceEquals(_verifiedEmpty, verifiedEmpty)
            && _window.StartUtc.EqualsExact(window.StartUtc)
            && _window.EndUtc.EqualsExact(window.EndUtc)
            && string.Equals(_window.TimeZoneId, window.TimeZoneId, StringComparison.Ordinal)
            && _sessionState == sessionState;
    }

    internal void Store(
        ResolvedInstrument instrument,
        IReadOnlyList<RealtimeBarSnapshot> bars,
        IReadOnlyList<HistoricalBarSnapshot> historicalBars,
        IReadOnlyList<VerifiedEmptyMarketInterval> verifiedEmpty,
        IntradayRealtimeBarBackfillWindow window,
        MarketSessionState sessionState,
        ReconstructedVolumeSnapshot result)
    {
        _instrument = instrument;
        _bars = bars;
        _historicalBars = historicalBars;
        _verifiedEmpty = verifiedEmpty;
        _window = window;
        _sessionState = sessionState;
        Result = result;
    }
}
