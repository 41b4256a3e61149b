using System;

namespace DorneRa.Domain;

/// <summary>
/// Marks an exact-match request rejected by TWS error 162 (`No data of type EODChart`)
/// within the current Historical gateway epoch.
/// </summary>
/// <param name="message">User-facing text (without reqId framing).</param>
/// <param name="errorCode">IB error code (`162` for Historical duration/type).</param>
/// <param name="inner">Underlying cause, when any.</param>
public sealed class HistoricalDataNoDataException(
    string message,
    int errorCode,
    Exception? inner = null) : InvalidOperationException(message, inner)
{
    /// <summary>IB-owned empty result for the exact normalized request.</summary>
    public int ErrorCode { get; } = errorCode;
}

/// <summary>
/// A recent range on a symbol with a known two-session schedule where both sides of the
/// range resolve to non-trading sessions. Missing weekend/holiday sessions are then a
/// confirmed market fact, not inferred from bar density or EODChart 162.
/// </summary>
public sealed record VerifiedEmptyMarketInterval(
    DateTimeOffset From,
    DateTimeOffset To,
    string Evidence);

/// <summary>A known instrument-specific open, halted, or late trading state.</summary>
public sealed record TradingHaltInterval(
    DateTimeOffset From,
    DateTimeOffset To,
    TradingHaltState State);

/// <summary>
/// Automatic historical repair declined because the shared request capacity and
/// in-flight permits are both busy.
/// </summary>
/// <param name="retryAtUtc">
/// Next attempt allowed by `HistoricalRequestAdmissionPolicy.DeferredRecheckDelay`.
/// </param>
public sealed class HistoricalRequestDeferredException(DateTimeOffset retryAtUtc) : Exception(
    "Automatic historical repair deferred: shared request capacity is busy.")
{
    /// <summary>When the next attempt should be considered.</summary>
    public DateTimeOffset RetryAtUtc { get; } = retryAtUtc;
}
