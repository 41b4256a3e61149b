/*
 * Lists the known desk window names and cleans stored layouts against them. ResolveKey maps a
 * trimmed, case-insensitive name to its canonical spelling. The dictionary overload drops unknown
 * keys and null values, then normalizes each remaining layout's size and position.
 */
namespace DorneRa.Domain;

/// <summary>Known desk windows and the rules that keep their stored geometry valid.</summary>
public static class DeskWindowLayouts
{
    public static IReadOnlyList<string> Keys { get; } = Array.AsReadOnly(new[]
    {
        "Parameters",
        "Audio",
        "Session",
        "Markets",
        "HeatMap",
        "Accounts",
        "Trading",
        "OrderDesk",
        "Replay",
        "StrategyObservation",
        "Debug",
        "Events",
        "OtherOperations",
        "Storage"
    });

    /// <summary>
    /// Returns null for a null, blank or unknown key, and " heatmap " resolves to "HeatMap".
    /// </summary>
    public static string? ResolveKey(string? key) =>
        Keys.FirstOrDefault(known => known.Equals(key?.Trim(), StringComparison.OrdinalIgnoreCase));

    // A position is kept only when both coordinates are present.
    public static DeskWindowLayout Normalize(DeskWindowLayout layout) => layout with
    {
        Width = ValidSize(layout.Width),
        Height = ValidSize(layout.Height),
        X = layout.X.HasValue && layout.Y.HasValue ? layout.X : null,
        Y = layout.X.HasValue && layout.Y.HasValue ? layout.Y : null
    };

    public static Dictionary<string, DeskWindowLayout> Normalize(IReadOnlyDictionary<string, DeskWindowLayout>? layouts)
    {
        Dictionary<string, DeskWindowLayout> normalized = new(StringComparer.OrdinalIgnoreCase);
        if (layouts is null) return normalized;
        foreach (KeyValuePair<string, DeskWindowLayout> pair in layouts)
        {
            // Keys resolving to one name, such as "audio" and "Audio", overwrite each other, so
            // the last enumerated wins.
            string? resolved = ResolveKey(pair.Key);
            if (resolved is not null && pair.Value is not null)
                normalized[resolved] = Normalize(pair.Value);
        }

        return normalized;
    }

    /// <summary>
    /// Non-finite, zero or negative sizes become null, and larger ones are capped, so 20000 becomes
    /// 16384.
    /// </summary>
    private static double? ValidSize(double? size) =>
        size is double value && double.IsFinite(value) && value > 0d ? Math.Min(value, 16384d) : null;
}
