namespace DorneRa.Domain;

/// <summary>
/// Immutable currency-native balance. The optional account-currency equity is
/// carried together with the conversion evidence used to obtain it.
/// </summary>
public sealed record SimulatedCurrencyBalance(
    string Currency,
    decimal Cash,
    decimal RealizedGross,
    decimal Fees,
    decimal Unrealized,
    decimal AssetValue,
    decimal? EquityInAccount,
    FxConversionEvidence Conversion);

/// <summary>
/// Account projection. Native balances, account-currency equity, and fee
/// attribution remain separate.
/// </summary>
public sealed record SimulatedAccountValuation(
    DateTimeOffset TimeUtc,
    string? AccountCurrency,
    decimal? Equity,
    decimal? RealizedNet,
    decimal? Unrealized,
    decimal? FeesInAccount,
    IReadOnlyList<SimulatedCurrencyBalance> Balances,
    IReadOnlyList<string> Issues);

/// <summary>
/// Per-bracket position snapshot with native valuation and mark freshness.
/// </summary>
public sealed record SimulatedPositionSnapshot(
    string BracketId,
    string InstrumentKey,
    string Currency,
    string SecurityType,
    decimal SignedQuantity,
    decimal AverageEntry,
    decimal StopPrice,
    decimal TargetPrice,
    decimal NativeUnrealized,
    decimal NativeAssetValue,
    decimal? MarkPrice,
    DateTimeOffset? MarkTimeUtc,
    bool MarkFresh)
{
    /// <summary>
    /// Defaults to empty rather than null, so a snapshot built without setting Strategy still holds
    /// a non-null string; it sits outside the positional parameters and is not set by the primary
    /// constructor, so set it with an object initializer, as in a with expression.
    /// </summary>
    public string Strategy { get; init; } = string.Empty;
}
