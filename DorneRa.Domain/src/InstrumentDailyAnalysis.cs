/*
 * Holds one instrument's daily analysis for a market date as an immutable record: previous-session
 * values, opening-gap measures, a range-gap state with its remaining points, and per-session rows.
 * The constructor copies each of its eight arguments into the matching init property without any
 * checks. It also always creates a fresh OpeningGapAnalysis, which Deconstruct does not return.
 */
#pragma warning disable
#pragma warning disable
namespace DorneRa.Domain
{
    public sealed record InstrumentDailyAnalysis
    {
        public global::System.DateOnly MarketDate { get; init; }
        public global::System.Nullable<global::System.DateOnly> PreviousSessionDate { get; init; }
        public global::System.Nullable<decimal> PreviousClose { get; init; }
        public global::System.Nullable<decimal> OpeningGapPoints { get; init; }
        public global::System.Nullable<decimal> OpeningGapPercent { get; init; }
        public DorneRa.Domain.RangeGapState RangeGap { get; init; }
        public global::System.Nullable<decimal> RangeGapRemainingPoints { get; init; }
        /// <summary>
        /// Stored as the given reference, so a null list or a list the caller later changes is kept
        /// as is. Record equality compares it with the list's own Equals, which for ordinary list
        /// types means by reference.
        /// </summary>
        public global::System.Collections.Generic.IReadOnlyList<DorneRa.Domain.DailyAnalysisRow> Sessions { get; init; }
        /// <summary>
        /// Not a constructor parameter: the constructor sets it to a new instance, and it can be
        /// replaced only through an object initializer or a with expression.
        /// </summary>
        public DorneRa.Domain.OpeningGapAnalysis OpeningGap { get; init; }
        public InstrumentDailyAnalysis(global::System.DateOnly MarketDate, global::System.Nullable<global::System.DateOnly> PreviousSessionDate, global::System.Nullable<decimal> PreviousClose, global::System.Nullable<decimal> OpeningGapPoints, global::System.Nullable<decimal> OpeningGapPercent, DorneRa.Domain.RangeGapState RangeGap, global::System.Nullable<decimal> RangeGapRemainingPoints, global::System.Collections.Generic.IReadOnlyList<DorneRa.Domain.DailyAnalysisRow> Sessions)
        {
            this.MarketDate = MarketDate;
            this.PreviousSessionDate = PreviousSessionDate;
            this.PreviousClose = PreviousClose;
            this.OpeningGapPoints = OpeningGapPoints;
            this.OpeningGapPercent = OpeningGapPercent;
            this.RangeGap = RangeGap;
            this.RangeGapRemainingPoints = RangeGapRemainingPoints;
            this.Sessions = Sessions;
            this.OpeningGap = new DorneRa.Domain.OpeningGapAnalysis();
        }
        /// <summary>
        /// Returns the eight constructor values in constructor order, so positional deconstruction
        /// leaves out OpeningGap.
        /// </summary>
        public void Deconstruct(out global::System.DateOnly MarketDate, out global::System.Nullable<global::System.DateOnly> PreviousSessionDate, out global::System.Nullable<decimal> PreviousClose, out global::System.Nullable<decimal> OpeningGapPoints, out global::System.Nullable<decimal> OpeningGapPercent, out DorneRa.Domain.RangeGapState RangeGap, out global::System.Nullable<decimal> RangeGapRemainingPoints, out global::System.Collections.Generic.IReadOnlyList<DorneRa.Domain.DailyAnalysisRow> Sessions)
        {
            MarketDate = this.MarketDate;
            PreviousSessionDate = this.PreviousSessionDate;
            PreviousClose = this.PreviousClose;
            OpeningGapPoints = this.OpeningGapPoints;
            OpeningGapPercent = this.OpeningGapPercent;
            RangeGap = this.RangeGap;
            RangeGapRemainingPoints = this.RangeGapRemainingPoints;
            Sessions = this.Sessions;
        }
    }
}
