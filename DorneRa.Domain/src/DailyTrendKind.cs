/*
 * Daily trend kinds; an unset value defaults to Unknown.
 */
namespace DorneRa.Domain;

public enum DailyTrendKind
{
    Unknown,
    HistoricalOpenClose,
    IntradayBase100
}
