/*
 * Selects the voiced value: Last by default, or a delta in points or percent.
 */
namespace DorneRa.Domain;

public enum QuoteVoiceValueMode
{
    Last,
    DeltaPoints,
    DeltaPercent
}
