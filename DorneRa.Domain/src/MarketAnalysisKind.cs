namespace DorneRa.Domain;

/// <summary>
/// Classifies the finite set of quote-derived market-analysis observations that the presentation
/// model may sonify. Numbers stay in the related label and are read only after explicit cursor
/// navigation. Ranging-market avoidance is deliberately separate from "no zone" and absent-data
/// cues; a broker halt has its own regime because the symbol or venue stops trading rather than
/// merely entering a low-range consolidation.
/// </summary>
public enum MarketAnalysisKind
{
    /// <summary>
    /// Event and alert are kept as separate members per source, so book and tape each have two
    /// severities. Halt and resumption are their own regime apart from session open and close.
    /// </summary>
    BookEvent,
    BookAlert,
    SpreadAlert,
    TapeEvent,
    TapeAlert,
    TradeSubmission,
    TradeExecution,
    TradeWin,
    TradeLoss,
    TradeBreakEven,
    TradingHalt,
    TradingResumed,
    SessionOpen,
    SessionClose,
}
