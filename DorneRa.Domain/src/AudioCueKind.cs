/*
 * Enumerates audio cue kinds, from speech and market moves to trade exits and tests.
 */
namespace DorneRa.Domain;

public enum AudioCueKind
{
    Speech,
    PriceMove,
    QuantityMove,
    NewHigh,
    NewLow,
    MarketBell,
    MarketEvent,
    MarketAlert,
    TradeEntry,
    TradeExitWin,
    TradeExitLoss,
    TestSound,
    TestSpeech
}
