/*
 * Immutable result of an opening gap check, holding the session window, the reference close and
 * open, the gap size and fill progress, and the observed and expected bar counts.
 */
namespace DorneRa.Domain;

public sealed record OpeningGapAnalysis
{
    public OpeningGapState State { get; init; }
    public DateOnly? ScheduleDate { get; init; }
    public DateTimeOffset? SessionStartUtc { get; init; }
    public DateTimeOffset? SessionEndUtc { get; init; }
    public DateOnly? ReferenceDate { get; init; }
    public decimal? ReferenceClose { get; init; }
    public decimal? Open { get; init; }
    public decimal? SignedPoints { get; init; }
    public decimal? RemainingPoints { get; init; }
    public decimal? FilledPercent { get; init; }
    public DateTimeOffset? FirstObservedFillBarUtc { get; init; }
    public DateTimeOffset? ObservedThroughUtc { get; init; }
    public int ExpectedBars { get; init; }
    public int ObservedBars { get; init; }
    /// <summary>
    /// Coverage is complete only when bars were expected and every expected bar was observed, so
    /// zero expected bars never counts as complete.
    /// </summary>
    public bool HasCompleteCoverage => ExpectedBars > 0 && ExpectedBars == ObservedBars;
    public string Detail { get; init; } = string.Empty;
}
