namespace DorneRa.Domain;

/// <summary>
/// The broker's halt or volatility verdict for an instrument. The distinction between
/// <see cref="NotHalted"/> and "no evidence" is the whole point: a halt invalidates every participant's
/// loss calculation, which makes an unknown halt state as dangerous as an unclaimed stop that
/// assumed streams survive it.
/// </summary>
public enum TradingHaltState
{
    /// <summary>
    /// Explicit numbers fix these ordinals. Unknown is -1, so default(TradingHaltState) is
    /// NotHalted, not Unknown, and unset fields must be set to Unknown deliberately.
    /// </summary>
    Unknown = -1,
    NotHalted = 0,
    GeneralHalt = 1,
    VolatilityHalt = 2,
}
