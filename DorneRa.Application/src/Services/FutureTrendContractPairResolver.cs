/*
 * Picks a source contract from the FCE/CAC40 future family and a benchmark contract from the YM
 * future family out of the instruments in a replay, and pairs them. ResolveRole resolves each role
 * separately with its family predicate. The pair is then checked to hold two distinct stable keys.
 * Every failure throws ArgumentException naming the role.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed record FutureTrendContractPair(ResolvedInstrument Source, ResolvedInstrument Benchmark)
{
    public string Label => $"{Source.DisplaySymbol} / {Benchmark.DisplaySymbol}";
}

public static class FutureTrendContractPairResolver
{
    public static FutureTrendContractPair Resolve(
        IReadOnlyList<ResolvedInstrument> instruments,
        string? sourceKey = null,
        string? benchmarkKey = null)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        var source = ResolveRole(instruments, sourceKey, IsFceFamily, "FCE/CAC40", "source");
        var benchmark = ResolveRole(instruments, benchmarkKey, IsYmFamily, "YM", "benchmark");
        // Needed because both predicates can match one instrument, for example a future whose
        // trading class is FCE and whose symbol is YM.
        if (source.StableKey.Equals(benchmark.StableKey, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The FTF source and benchmark must be two different contracts.");
        return new FutureTrendContractPair(source, benchmark);
    }

    private static ResolvedInstrument ResolveRole(
        IReadOnlyList<ResolvedInstrument> instruments,
        string? requestedKey,
        Func<ResolvedInstrument, bool> family,
        string familyLabel,
        string roleLabel)
    {
        // An explicit key wins: it is trimmed, matched case-insensitively against StableKey, and
        // must hit exactly one instrument that also belongs to the family.
        if (!string.IsNullOrWhiteSpace(requestedKey))
        {
            var exact = instruments
                .Where(item => item.StableKey.Equals(requestedKey.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (exact.Length == 0)
                throw new ArgumentException($"The selected FTF {roleLabel} contract '{requestedKey.Trim()}' is not present in the replay.");
            if (exact.Length > 1)
                throw new ArgumentException($"The selected FTF {roleLabel} key '{requestedKey.Trim()}' resolves to multiple contracts.");
            if (!family(exact[0]))
                throw new ArgumentException($"The FTF {roleLabel} must be a {familyLabel} future; '{exact[0].DisplaySymbol}' is not in that family.");
            return exact[0];
        }

        // Without a key, family members are collapsed by stable key, so repeated entries of one
        // contract count once; two distinct contracts throw and need an explicit key.
        var matches = instruments
            .Where(family)
            .GroupBy(item => item.StableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        return matches.Length switch
        {
            0 => throw new ArgumentException($"The replay does not contain a {familyLabel} future for the FTF {roleLabel}."),
            1 => matches[0],
            _ => throw new ArgumentException($"The replay contains multiple {familyLabel} contracts; select the exact FTF {roleLabel} expiry explicitly.")
        };
    }

    /// <summary>
    /// A future qualifies on any one marker: exact trading class or symbol, or a display or local
    /// symbol prefix.
    /// </summary>
    public static bool IsFceFamily(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) &&
        (instrument.TradingClass.Equals("FCE", StringComparison.OrdinalIgnoreCase) ||
         instrument.Symbol.Equals("CAC40", StringComparison.OrdinalIgnoreCase) ||
         instrument.DisplaySymbol.StartsWith("FCE", StringComparison.OrdinalIgnoreCase) ||
         instrument.LocalSymbol.StartsWith("FCE", StringComparison.OrdinalIgnoreCase));

    public static bool IsYmFamily(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) &&
        (instrument.TradingClass.Equals("YM", StringComparison.OrdinalIgnoreCase) ||
         instrument.Symbol.Equals("YM", StringComparison.OrdinalIgnoreCase) ||
         instrument.DisplaySymbol.StartsWith("YM", StringComparison.OrdinalIgnoreCase) ||
         instrument.LocalSymbol.StartsWith("YM", StringComparison.OrdinalIgnoreCase));
}
