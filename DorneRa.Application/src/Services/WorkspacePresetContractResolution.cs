/*
 * Resolves each instrument in a workspace preset to an identified IB contract. It then rewrites
 * the preset so that preferences, layout cards and benchmark relations use the resolved stable
 * keys. Instruments go through the resolve callback one at a time, in preset order. The first loop
 * fills the old-to-new key map that every later remapping step reads, and keys not in that map
 * pass through unchanged.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;
public static class WorkspacePresetContractResolution
{
    public static async Task<WorkspacePreset> ResolveAsync(
        WorkspacePreset preset,
        Func<ResolvedInstrument, CancellationToken, Task<ResolvedInstrument>> resolve,
        CancellationToken token)
    {
        var resolved = new List<ResolvedInstrument>();
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var stableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var conIds = new HashSet<int>();
        foreach (var instrument in preset.Instruments)
        {
            token.ThrowIfCancellationRequested();
            // An instrument that already has a positive ConId is used as is, without calling
            // resolve.
            var actual = instrument.ConId > 0
                ? instrument
                : await resolve(instrument, token);
            token.ThrowIfCancellationRequested();
            // The returned contract must match symbol, security type and currency, ignoring case.
            // For a looked-up entry with a requested expiry, the returned expiry must start with
            // it, so "202409" accepts "20240920".
            if (actual.ConId <= 0
                || string.IsNullOrWhiteSpace(actual.Symbol)
                || !actual.Symbol.Equals(instrument.Symbol, StringComparison.OrdinalIgnoreCase)
                || !actual.SecurityType.Equals(instrument.SecurityType, StringComparison.OrdinalIgnoreCase)
                || !actual.Currency.Equals(instrument.Currency, StringComparison.OrdinalIgnoreCase)
                || (instrument.ConId <= 0
                    && instrument.LastTradeDateOrContractMonth.Length > 0
                    && !actual.LastTradeDateOrContractMonth.StartsWith(
                        instrument.LastTradeDateOrContractMonth,
                        StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    $"{instrument.DisplaySymbol}: IB did not return a compatible identified contract.");
            // If two entries resolve to the same stable key or ConId, the whole preset is
            // rejected.
            if (!stableKeys.Add(actual.StableKey) || !conIds.Add(actual.ConId))
                throw new InvalidOperationException(
                    $"{instrument.DisplaySymbol}: multiple preset entries resolve to the same IB contract. Review the source universe.");
            if (!keys.TryAdd(instrument.StableKey, actual.StableKey))
                throw new ArgumentException("Duplicate preset lookup key.");
            resolved.Add(actual);
        }

        var preferences = new Dictionary<string, QuotePreferences>(StringComparer.OrdinalIgnoreCase);
        foreach (var instrument in preset.Instruments)
        {
            // An instrument with no stored preferences gets defaults built for its old key, which
            // are then rekeyed below.
            var value = preset.Preferences.GetValueOrDefault(instrument.StableKey)
                ?? QuotePreferences.CreateDefault(instrument.StableKey);
            var key = Key(instrument.StableKey);
            preferences[key] = value with
            {
                InstrumentKey = key,
                DailyBenchmarkInstrumentKey = value.DailyBenchmarkInstrumentKey is null
                    ? null
                    : Key(value.DailyBenchmarkInstrumentKey)
            };
        }

        var layout = preset.Layout;
        // Each card is remapped once for each old/new pair.
        foreach (var (oldKey, newKey) in keys)
            layout = WorkspaceLayouts.RemapCard(layout, oldKey, newKey);
        // Falls back to the original key, so benchmark keys outside the preset stay as written.
        string Key(string key) => keys.GetValueOrDefault(key) ?? key;
        BenchmarkRelation RemapBenchmark(BenchmarkRelation relation) =>
            relation with
            {
                SourceInstrumentKey = Key(relation.SourceInstrumentKey),
                BenchmarkInstrumentKey = Key(relation.BenchmarkInstrumentKey)
            };

        return preset with
        {
            Instruments = resolved,
            Preferences = preferences,
            Layout = layout with { Benchmarks = layout.Benchmarks.Select(RemapBenchmark).ToList() }
        };
    }
}
