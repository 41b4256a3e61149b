/*
 * Loads and saves a trading-desk presentation as one JSON file at a fixed path. Loading caps the
 * file size, requires schema version 1 and normalizes the document. Saving normalizes it, writes
 * to a unique temporary file and moves that over the target, with a semaphore serializing saves.
 * Normalize rejects null or oversized collections, clamps window and column sizes, and removes
 * duplicate column names.
 */
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Persists the trading-desk presentation document as a single JSON file.
/// </summary>
public sealed class JsonTradingDeskStore(string path) : ITradingDeskStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool Exists => File.Exists(path);

    public async Task<TradingDeskPresentation> LoadAsync(CancellationToken token = default)
    {
        if (!File.Exists(path)) return new();
        // Checked before opening, so an oversized file is rejected without parsing; loads do not
        // take the gate.
        const long maximumBytes = 128_000; // Bounded to 50 columns and scan fields.
        if (new FileInfo(path).Length > maximumBytes)
            throw new InvalidDataException("Trading desk settings exceed the size limit.");
        await using var input = File.OpenRead(path);
        var document = await JsonSerializer.DeserializeAsync<TradingDeskPresentation>(input, cancellationToken: token);
        // The version is checked before Normalize, which would otherwise stamp 1 onto any
        // document.
        if (document is null || document.SchemaVersion != 1)
            throw new InvalidDataException("Unsupported trading desk settings.");
        return Normalize(document);
    }

    public async Task SaveAsync(TradingDeskPresentation document, CancellationToken token = default)
    {
        // Normalizing before the wait lets an invalid document throw without taking the gate.
        document = Normalize(document);
        await _gate.WaitAsync(token);
        // The temporary file sits beside the target with a GUID suffix, so concurrent processes
        // never share a name and the move is a same-folder rename.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await using (var output = File.Create(temporaryPath))
                await JsonSerializer.SerializeAsync(output, document, new JsonSerializerOptions { WriteIndented = true }, token);
            // Atomic replacement never exposes a partial layout to a concurrent
            // reader. Cleanup below handles write failures before commitment.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and nothing is deleted; after a
            // failed write the partial file is removed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs on both load and save. Sizes are clamped and non-finite values replaced: a window width
    /// of 900 becomes 1100, NaN becomes 1440. A column width of 30 becomes 55 and infinity becomes
    /// 100. Distinct keeps each name's first occurrence in order.
    /// </summary>
    internal static TradingDeskPresentation Normalize(TradingDeskPresentation document)
    {
        // Reject structurally invalid files instead of materializing null
        // collections at runtime.
        if (document.Scan is null || document.HiddenColumns is null || document.ColumnOrder is null ||
            document.ColumnWidths is null || document.HiddenColumns.Length > 50 ||
            document.ColumnOrder.Length > 50 || document.ColumnWidths.Count > 50)
            throw new InvalidDataException("Invalid trading desk presentation.");
        return document with
        {
            SchemaVersion = 1,
            WindowWidth = double.IsFinite(document.WindowWidth) ? Math.Clamp(document.WindowWidth, 1100, 4000) : 1440,
            WindowHeight = double.IsFinite(document.WindowHeight) ? Math.Clamp(document.WindowHeight, 700, 2400) : 860,
            HiddenColumns = document.HiddenColumns.Distinct(StringComparer.Ordinal).ToArray(),
            ColumnOrder = document.ColumnOrder.Distinct(StringComparer.Ordinal).ToArray(),
            ColumnWidths = document.ColumnWidths.ToDictionary(pair => pair.Key, pair =>
                double.IsFinite(pair.Value) ? Math.Clamp(pair.Value, 55, 500) : 100)
        };
    }
}
