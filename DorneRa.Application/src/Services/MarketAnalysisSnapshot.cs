using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// One scan at one instant: the displayed rows in their sort order, the breadth of every row, and
/// the stock sectors (industries) and subsectors (industry and activity).
/// </summary>
public sealed record MarketAnalysisSnapshot(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<MarketScanRow> Rows,
    MarketBreadth Breadth,
    IReadOnlyList<SectorAnalysis> Sectors,
    IReadOnlyList<SectorAnalysis> Subsectors);

/// <summary>
/// One instrument of a scan: its change from the previous close and from today's open, relative
/// strength, spread and one-minute volume, and the reasons it is not eligible (none when it is).
/// </summary>
public sealed record MarketScanRow(
    InstrumentRuntimeState State,
    string Market,
    MarketClassification Classification,
    decimal? ChangePercent,
    decimal? ChangeFromOpenPercent,
    decimal? RelativeStrength,
    decimal? SpreadPercent,
    decimal? VolumePerMinute,
    bool IsFresh,
    bool IsEligible,
    IReadOnlyList<string> Reasons,
    InstrumentDailyAnalysis Daily)
{
    public string Symbol => State.Instrument.DisplaySymbol;
}

/// <summary>Counts of rows, of rows with a change, and of those up, down and unchanged.</summary>
public sealed record MarketBreadth(
    int Total,
    int Measured,
    int Advancing,
    int Declining,
    int Unchanged,
    int Unmeasured);

/// <summary>An industry (Activity empty) or one activity within it, with its mean change.</summary>
public sealed record SectorAnalysis(
    string Industry,
    string Activity,
    decimal? ChangePercent,
    MarketBreadth Breadth);
