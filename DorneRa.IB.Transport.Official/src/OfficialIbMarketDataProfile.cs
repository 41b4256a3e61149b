/*
 * Picks a contract's generic tick list: trimmed, case-insensitive STK or ETF types get the base
 * ids plus two more; any other type, including null, gets the base.
 */
using IBApi;

namespace DorneRa.IB.Transport.Official;

internal static class OfficialIbMarketDataProfile
{
    private const string BaseGenericTicks = "233,375";
    private const string EquityGenericTicks = $"{BaseGenericTicks},165,236";

    public static string ResolveGenericTickList(Contract contract)
        => IsStockLike(contract.SecType)
            ? EquityGenericTicks
            : BaseGenericTicks;

    private static bool IsStockLike(string securityType)
        => securityType?.Trim().ToUpperInvariant() is "STK" or "ETF";
}
