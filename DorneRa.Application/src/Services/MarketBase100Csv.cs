/*
 * Exports a base-100 comparison capture as CSV text with one row per point. Each row repeats the
 * capture-level fields beside the point's UTC and Paris timestamps, both base-100 values and their
 * delta, and every value passes through one quoting helper.
 */
namespace DorneRa.Application.Services;

using System.Text;

public static class MarketBase100Csv
{
    /// <summary>
    /// Written into the first column of every row to tag the export format.
    /// </summary>
    public const string Method = "published-common-minute-base100-v1";

    public static string Write(MarketBase100Readout capture)
    {
        var csv = new StringBuilder(
            "Method,CapturedAtUtc,SourceKey,SourceSymbol,BenchmarkKey,BenchmarkSymbol,AnchorId,ParisMarketDate,TimestampUtc,ParisTimestamp,SourceBase100,BenchmarkBase100,TrendPercentagePoints,CurrentTrendStatus,RuntimeStatus\n");

        foreach (var point in capture.Points)
        {
            csv.AppendLine(string.Join(',',
                Cell(Method),
                Cell(capture.CapturedAtUtc.ToUniversalTime().ToString("O")),
                Cell(capture.SourceKey),
                Cell(capture.SourceSymbol),
                Cell(capture.BenchmarkKey),
                Cell(capture.BenchmarkSymbol),
                Cell(capture.AnchorId),
                Cell(capture.MarketDate.ToString("yyyy-MM-dd")),
                Cell(point.TimestampUtc.ToUniversalTime().ToString("O")),
                Cell(MarketBase100Readout.ParisTime(point.TimestampUtc).ToString("O")),
                Cell(point.SourceBase100),
                Cell(point.BenchmarkBase100),
                Cell(point.Delta),
                Cell(capture.CurrentTrend.Status),
                Cell(capture.RuntimeStatus)));
        }

        return csv.ToString();
    }

    /// <remarks>Spreadsheet formula prefixes in text values are neutralised before export.</remarks>
    private static string Cell(object? value)
    {
        // Numbers use the invariant culture, so decimals always use a dot whatever the machine
        // locale, and null becomes an empty cell.
        var raw = value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? "" : value?.ToString() ?? "";
        var first = raw.TrimStart().FirstOrDefault();
        // Only string values get the apostrophe, so a negative number such as -1.5 stays numeric.
        // Leading whitespace is ignored when detecting the prefix but kept in the output.
        if (value is string && first is '=' or '+' or '-' or '@') raw = "'" + raw;
        return "\"" + raw.Replace("\"", "\"\"") + "\"";
    }
}
