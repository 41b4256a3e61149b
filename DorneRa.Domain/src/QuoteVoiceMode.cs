/*
 * Quote voice modes; None is zero, so an unset mode is None.
 */
namespace DorneRa.Domain;

public enum QuoteVoiceMode
{
    None,
    RealTime,
    RoundedOnly,
    Timer
}
