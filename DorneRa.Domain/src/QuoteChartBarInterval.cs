/*
 * Five chart bar intervals from FiveSeconds, the zero default, to OneHour.
 */
namespace DorneRa.Domain;

public enum QuoteChartBarInterval
{
    FiveSeconds,
    OneMinute,
    FiveMinutes,
    FifteenMinutes,
    OneHour
}
