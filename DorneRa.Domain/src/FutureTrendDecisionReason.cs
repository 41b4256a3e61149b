namespace DorneRa.Domain;

/// <summary>
/// Explains the mutually exclusive fate of one Future Trend evaluation pass.
/// The reason contains no broker, execution or workstation state.
/// </summary>
public enum FutureTrendDecisionReason
{
    /// <summary>
    /// Signal is the only value that is not a blocking reason. Members are implicitly numbered, so
    /// reordering them changes any stored ordinal.
    /// </summary>
    Signal,
    MissingBenchmark,
    InvalidPrice,
    OpposedDirections,
    EqualPerformance,
    TradingDisabled,
    StrategyDisabled,
    DailyLossHit,
    OutsideTradingHours,
    OccupiedSlot,
    MissingInstrument,
    UnsupportedCurrency,
    MissingContractEconomics,
    MissingExecutableQuote,
    InvalidBracket,
    InsufficientCapital,
    SessionClosed,
    MissingFxRate,
    IncompleteValuation,
    PortfolioSlotLimit,
    PortfolioRiskLimit,
    PortfolioExposureLimit
}
