namespace DorneRa.Domain;

/// <summary>
/// A saved workspace: layout, watchlist instruments and their quote preferences, with the legacy
/// source it was converted from when it came from a legacy contract file.
/// </summary>
public sealed record WorkspacePreset
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTimeOffset SavedAtUtc { get; init; }
    public WorkspaceLayoutDocument Layout { get; init; } = new();
    public List<ResolvedInstrument> Instruments { get; init; } = [];
    public Dictionary<string, QuotePreferences> Preferences { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public LegacyContractPresetOrigin? LegacyContracts { get; init; }
    public LegacyParameterPresetOrigin? LegacyParameters { get; init; }
}

/// <summary>One legacy contract row carried into a preset.</summary>
public sealed record LegacyContractPresetRow(int RowNumber, int ConId, string LongName, string Category, string InstrumentKey)
{
    /// <summary>The identity the row resolved to when an explicit future choice replaced its seed.</summary>
    public string? LookupKey { get; init; }
    public LegacyFuturePresetChoice? FutureChoice { get; init; }
}

/// <summary>The verified legacy source copy a preset was converted from, and the rows it took.</summary>
public sealed record LegacyContractPresetOrigin(
    string Sha256,
    string SourceCopyId,
    int SourceRows,
    int AvailableRows,
    IReadOnlyList<LegacyContractPresetRow> Rows);
