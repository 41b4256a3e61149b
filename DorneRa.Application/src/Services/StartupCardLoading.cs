/*
 * Holds startup timing figures for one loading pass, with one StartupCardLoadTiming per card in
 * Cards. Neither class computes anything, so callers fill in each value.
 */
namespace DorneRa.Application.Services;

/// <summary>Startup timing for one loading pass and its cards.</summary>
public sealed class StartupCardLoading
{
    public double CaptureFlushMs { get; set; }
    public double DailyBarsReadMs { get; set; }
    public double BenchmarksMs { get; set; }
    public double AfterConnectionMs { get; set; }
    public double TotalMs { get; set; }
    /// <summary>
    /// The list is created once and never replaced, so cards are appended in place.
    /// </summary>
    public List<StartupCardLoadTiming> Cards { get; } = [];
}

/// <summary>Timing facts for one startup card.</summary>
public sealed class StartupCardLoadTiming
{
    public string InstrumentKey { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public double CapabilitiesMs { get; set; }
    public double SessionBarsMs { get; set; }
    public double SessionBarsLockWaitMs { get; set; }
    public double HistoryMs { get; set; }
    public double DailyBarsMs { get; set; }
    public double TradesMs { get; set; }
    public double TradesLockWaitMs { get; set; }
    /// <summary>
    /// TradesRead is a count, unlike the Ms-suffixed durations around it.
    /// </summary>
    public int TradesRead { get; set; }
    public double ScreenUpdateMs { get; set; }
    public double RuntimeContextMs { get; set; }
    public double TotalMs { get; set; }
}
