using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Keeps the watchlist, the quote preferences and the broker feed capabilities of each instrument
/// in one JSON file, rewritten whole through a temporary file and an atomic move. Instrument keys
/// compare ignoring case, as the callers' stable keys do.
/// </summary>
public sealed class JsonInstrumentStateStore(string path) : IInstrumentStateStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly SemaphoreSlim _gate = new(1, 1);
    // This store is the file's only writer, so after the first load the document is served from
    // memory and replaced only once a save has reached the disk.
    private InstrumentStateDocument? _document;

    public async ValueTask<IReadOnlyList<ResolvedInstrument>> LoadWatchlistAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken)).Watchlist;

    public ValueTask SaveWatchlistAsync(IReadOnlyList<ResolvedInstrument> instruments, CancellationToken cancellationToken = default) =>
        UpdateAsync(document => document with { Watchlist = [.. instruments] }, cancellationToken);

    /// <summary>
    /// A key with nothing saved gets the default preferences, since the callers read the result
    /// without a null check.
    /// </summary>
    public async ValueTask<QuotePreferences> LoadPreferencesAsync(string instrumentKey, CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken)).Preferences.FirstOrDefault(item => Same(item.InstrumentKey, instrumentKey))
        ?? QuotePreferences.CreateDefault(instrumentKey);

    public ValueTask SavePreferencesAsync(QuotePreferences preferences, CancellationToken cancellationToken = default) =>
        UpdateAsync(document => document with
        {
            Preferences = [.. document.Preferences.Where(item => !Same(item.InstrumentKey, preferences.InstrumentKey)), preferences]
        }, cancellationToken);

    public async ValueTask<IReadOnlyList<BrokerFeedCapability>> LoadBrokerCapabilitiesAsync(string instrumentKey, CancellationToken cancellationToken = default) =>
        [.. (await ReadAsync(cancellationToken)).Capabilities.Where(item => Same(item.InstrumentKey, instrumentKey))];

    /// <summary>One capability is kept per instrument and feed; a later save replaces it.</summary>
    public ValueTask SaveBrokerCapabilityAsync(BrokerFeedCapability capability, CancellationToken cancellationToken = default) =>
        UpdateAsync(document => document with
        {
            Capabilities = [.. document.Capabilities.Where(item => !(Same(item.InstrumentKey, capability.InstrumentKey) && item.Feed == capability.Feed)), capability]
        }, cancellationToken);

    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private async Task<InstrumentStateDocument> ReadAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            return await LoadAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask UpdateAsync(Func<InstrumentStateDocument, InstrumentStateDocument> change, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        // A unique temporary name per save, in the target's directory, so the move replaces the
        // file in one step and a reader sees either the old or the new document.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var updated = change(await LoadAsync(token));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await using (var output = File.Create(temporaryPath))
                await JsonSerializer.SerializeAsync(output, updated, SerializerOptions, token);
            File.Move(temporaryPath, path, overwrite: true);
            _document = updated;
        }
        finally
        {
            // Only a failed write leaves the temporary file behind.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file is an empty state; a file of another schema version throws
    /// InvalidDataException rather than being partly read or overwritten.
    /// </summary>
    private async Task<InstrumentStateDocument> LoadAsync(CancellationToken token)
    {
        if (_document is not null) return _document;
        if (!File.Exists(path)) return _document = new();
        await using var input = File.OpenRead(path);
        var document = await JsonSerializer.DeserializeAsync<InstrumentStateDocument>(input, SerializerOptions, token);
        if (document is null || document.SchemaVersion != 1)
            throw new InvalidDataException("Unsupported instrument state file.");
        return _document = document;
    }

    internal sealed record InstrumentStateDocument
    {
        public int SchemaVersion { get; init; } = 1;
        public ResolvedInstrument[] Watchlist { get; init; } = [];
        public QuotePreferences[] Preferences { get; init; } = [];
        public BrokerFeedCapability[] Capabilities { get; init; } = [];
    }
}
