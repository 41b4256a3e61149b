namespace DorneRa.Domain;

/// <summary>
/// Determines how a firm time in one task becomes an instant: civil New York firm time, or an
/// instant derived from one exchange's authoritative calendar (open or close auction limit).
/// The orchestrator never compares a <c>TimeOnly</c> trigger against the market anchor.
/// </summary>
/// <remarks>Comparing the firm task anchor to the instrument's local calendar read as "local
/// time" was fragile in NY winter and could misfire on a converted EST close. Calendar
/// triggers resolve once per day from authoritative data, with a logged fall-back when none
/// applies (e.g. <see cref="MarketClose"/> on an early-close Friday).</remarks>
public enum SessionTaskTrigger
{
    /// <summary>
    /// LocalTime is the default trigger; the two market triggers resolve once per day from the
    /// exchange calendar.
    /// </summary>
    LocalTime,
    MarketOpen,
    MarketClose
}
