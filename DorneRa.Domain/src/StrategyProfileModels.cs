/*
 * Enums for automatic trading: a group's direction, the reasons a symbol is excluded, the
 * admission mode, the acquisition phase, the reason behind a trade decision, and the state of the
 * check on API write access. None of them carries logic.
 */
namespace DorneRa.Domain;

public enum AutoTradeGroupDirection
{
    /// <summary>
    /// Unavailable is the first member, so it is the value of any unset field of this type.
    /// </summary>
    Unavailable,
    Neutral,
    Up,
    Down
}

public enum AutoTradeExclusion
{
    Disabled,
    WrongMarket,
    NotStock,
    StaleQuote,
    HaltedOrUnknown,
    Occupied,
    MissingLiquidity,
    InfrequentBars,
    InsufficientMinuteVolume,
    InsufficientBarVolume,
    IndustryDirection,
    ActivityDirection,
    MissingRelativeStrength,
    WrongRelativeDirection,
    NoRecentExtreme,
    ShortUnavailable,
    InvalidQuantity
}

public enum AutoTradeAdmissionMode
{
    TopCandidateV1,
    FirstAdmissibleV2
}

public enum AcquisitionPhase
{
    Unknown,
    Closed,
    PreOpen,
    Armed,
    Open
}

public enum AutoTradeDecisionReason
{
    Candidate,
    TradingDisabled,
    StrategyDisabled,
    MissingMarketSignal,
    OutsideTradingHours,
    DailyLossHit,
    RiskUnavailable,
    Paced,
    NoFreeSlot,
    NoCandidate
}

public enum ApiWriteAccessCheck
{
    NotChecked,
    Checking,
    Confirmed,
    ReadOnly,
    ReconnectRequired
}
