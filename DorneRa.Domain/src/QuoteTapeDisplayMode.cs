/*
 * Selects Trades, the zero default, or FiveSecondBars for the quote tape.
 */
namespace DorneRa.Domain;

public enum QuoteTapeDisplayMode
{
    Trades,
    FiveSecondBars
}
