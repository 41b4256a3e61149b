/*
 * Works out which instrument serves as the benchmark for each source instrument. Relations
 * configured by hand take precedence, after their keys are cleaned. Only when none survive does it
 * derive relations from the instruments themselves. It picks the first FCE-family and first
 * YM-family future, then maps each eligible instrument to one of them.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class LegacyBenchmarkRelationResolver
{
    public static IReadOnlyList<BenchmarkRelation> Resolve(
        IReadOnlyList<BenchmarkRelation> configuredRelations,
        IReadOnlyList<ResolvedInstrument> instruments)
    {
        // Relations with a blank key on either side are dropped, and the rest are trimmed and
        // uppercased. For example, " ab " becomes "AB".
        var normalized = configuredRelations
            .Where(relation => !string.IsNullOrWhiteSpace(relation.SourceInstrumentKey)
                && !string.IsNullOrWhiteSpace(relation.BenchmarkInstrumentKey))
            .Select(relation => relation with
            {
                SourceInstrumentKey = NormalizeKey(relation.SourceInstrumentKey),
                BenchmarkInstrumentKey = NormalizeKey(relation.BenchmarkInstrumentKey),
            })
            .ToArray();

        // Once any configured relation survives, it is used alone. Even if every one is then
        // removed as self-referencing, the result is empty rather than derived.
        if (normalized.Length > 0)
        {
            return normalized
                .Where(relation => !relation.SourceInstrumentKey.Equals(
                    relation.BenchmarkInstrumentKey,
                    StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        // FirstOrDefault keeps the first match in list order, so with two YM futures only the
        // earlier one is ever used as a benchmark.
        var fce = instruments.FirstOrDefault(IsFceFamily);
        var ym = instruments.FirstOrDefault(IsYmFamily);
        var derived = new List<BenchmarkRelation>();

        foreach (var instrument in instruments)
        {
            var benchmark = ResolveLegacyBenchmark(instrument, fce, ym);
            // Skips instruments that get no benchmark and any that would point at themselves, such
            // as the YM future itself.
            if (benchmark is null
                || instrument.StableKey.Equals(benchmark.StableKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Derived keys are copied as they are, without the trim and uppercase applied to
            // configured ones.
            derived.Add(new BenchmarkRelation
            {
                SourceInstrumentKey = instrument.StableKey,
                BenchmarkInstrumentKey = benchmark.StableKey,
                BenchmarkDisplaySymbol = benchmark.DisplaySymbol,
            });
        }

        return derived;
    }

    private static ResolvedInstrument? ResolveLegacyBenchmark(
        ResolvedInstrument source,
        ResolvedInstrument? fce,
        ResolvedInstrument? ym)
    {
        // An FCE-family future is benchmarked against the YM future. This is null when no YM
        // future is present.
        if (IsFceFamily(source))
        {
            return ym;
        }

        // Any other non-stock, including a YM future, gets no benchmark.
        if (!IsStock(source))
        {
            return null;
        }

        // USD stocks map to the YM future and all other stocks to the FCE one. A EUR stock with no
        // FCE-family instrument loaded gets null and is skipped.
        return source.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? ym : fce;
    }

    private static bool IsStock(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A future counts as FCE-family if any one of trading class, symbol "CAC40", or display-symbol
    /// prefix matches.
    /// </summary>
    private static bool IsFceFamily(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase)
        && (instrument.TradingClass.Equals("FCE", StringComparison.OrdinalIgnoreCase)
            || instrument.Symbol.Equals("CAC40", StringComparison.OrdinalIgnoreCase)
            || instrument.DisplaySymbol.StartsWith("FCE", StringComparison.OrdinalIgnoreCase));

    private static bool IsYmFamily(ResolvedInstrument instrument) =>
        instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase)
        && (instrument.TradingClass.Equals("YM", StringComparison.OrdinalIgnoreCase)
            || instrument.Symbol.Equals("YM", StringComparison.OrdinalIgnoreCase)
            || instrument.DisplaySymbol.StartsWith("YM", StringComparison.OrdinalIgnoreCase));

    private static string NormalizeKey(string instrumentKey) =>
        instrumentKey.Trim().ToUpperInvariant();
}
