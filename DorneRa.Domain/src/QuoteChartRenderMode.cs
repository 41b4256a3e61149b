/*
 * Selects Candles, the zero default, or Line for a quote chart.
 */
namespace DorneRa.Domain;

public enum QuoteChartRenderMode
{
    Candles,
    Line
}
