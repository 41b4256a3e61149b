using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Commercial;
using DorneRa.Commercial;
using DorneRa.Domain;
using DorneRa.Persistence;
using HttpStandIn;

namespace DorneRa.Tests.Commercial;

/// <summary>Cloud jobs behind the gate: the installation credential is placed in the store by the test.</summary>
public sealed class CloudRoundTripTests : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("dornera-cloud-").FullName;
    private readonly MemoryCredentialStore _store = MemoryCredentialStore.Registered();
    private HttpStandInServer _server = null!;
    private HttpClient _http = null!;
    private CommercialApiOptions _options = null!;

    public async Task InitializeAsync()
    {
        _server = await HttpStandInServer.StartAsync(_data);
        _http = new HttpClient(_server.CreateTrustingHandler());
        _options = new CommercialApiOptions { BaseUri = _server.BaseUri };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }

    [Fact]
    public async Task Strategy_profiles_and_workspace_presets_are_written_under_if_match_and_a_stale_write_conflicts()
    {
        var body = JsonDocument.Parse("""{"entry":"breakout","stopTicks":4}""").RootElement;
        var profiles = new StrategyProfilesApiClient(_http, _options, _store);
        var id = Guid.NewGuid();
        Assert.Equal(1, (await profiles.PutAsync(id, "Breakout", body, 0)).Revision);
        Assert.Equal(1, (await Assert.ThrowsAsync<CloudSettingsConflictException>(() => profiles.PutAsync(id, "Breakout", body, 0))).CurrentRevision);
        var deleted = await profiles.DeleteAsync(id, 1);
        Assert.True(deleted.Deleted);
        Assert.Null(deleted.Profile);
        Assert.Equal(2, Assert.Single((await profiles.ListAsync())!).Revision);

        var presets = new WorkspacePresetsApiClient(_http, _options, _store);
        var preset = await presets.PutAsync("morning.desk", "Morning desk", body, 0);
        Assert.Equal("breakout", preset.Preset!.Value.GetProperty("entry").GetString());
        await Assert.ThrowsAsync<CloudSettingsConflictException>(() => presets.PutAsync("morning.desk", "Morning desk", body, 0));
        Assert.Equal("Morning desk", Assert.Single((await presets.ListAsync())!).Name);
    }

    [Fact]
    public async Task Each_settings_resource_is_its_own_document_replaced_under_its_etag()
    {
        var selection = new CommercialSettingsApiClient(_http, _options, _store, true, CloudSettingsResource.ConnectionSelection);
        var first = (await selection.FetchAsync())!;
        Assert.Equal(0, first.Revision);
        Assert.True(first.Document.TryGetProperty("accountId", out _));

        var saved = await selection.PutAsync(first.Document, first.ETag);
        Assert.Equal(1, saved.Revision);
        Assert.NotEqual(first.ETag, saved.ETag);
        Assert.Equal(1, (await Assert.ThrowsAsync<CloudSettingsConflictException>(() => selection.PutAsync(first.Document, first.ETag))).CurrentRevision);

        var settings = new CommercialRuntimeConfiguration
        {
            Mode = CommercialGateMode.Enforced, ApiBaseUri = _server.BaseUri, Issuer = "i", Audience = "a",
            PublicKeysById = new Dictionary<string, string>(),
        };
        // The settings client is created only from a valid configuration: none exists without a keyring.
        Assert.Throws<InvalidOperationException>(() => settings.CreateSettingsClient(_http, _data));
        var generic = (await new CommercialSettingsApiClient(_http, _options, _store, false).FetchAsync())!;
        Assert.Equal(JsonValueKind.Null, generic.Document.ValueKind);
        Assert.Equal(0, generic.Revision);
    }

    [Fact]
    public async Task Queued_recovery_bars_are_uploaded_restored_then_inspected_and_removed_from_cloud_storage()
    {
        var client = new MarketCloudClient(_http, _server.BaseUri, _store, TimeSpan.Zero);
        var restored = new List<ReplayEvent>();
        var directory = Path.Combine(_data, "market");
        var instrument = new ResolvedInstrument { ConId = 756733, Symbol = "SPY", SecurityType = "STK", Exchange = "SMART", Currency = "USD" };
        var from = new DateTimeOffset(2026, 3, 2, 14, 30, 0, TimeSpan.Zero);
        var bars = Enumerable.Range(0, 3).Select(i => new ReplayEvent
        {
            Kind = ReplayEventKind.RealtimeBar,
            InstrumentKey = instrument.StableKey,
            AvailableAtUtc = from.AddSeconds(5 * i + 5),
            Bar = new RealtimeBarSnapshot
            {
                Source = MarketTradeSource.HistoricalTicks, PricePolicyVersion = 3, InstrumentKey = instrument.StableKey,
                TimestampUtc = from.AddSeconds(5 * i), Open = 500 + i, High = 501 + i, Low = 499 + i, Close = 500.5m + i,
                Wap = 500.25m + i, Volume = 100 * (i + 1), TradeCount = 10 + i,
            },
        }).ToArray();

        await using (var sync = new MarketCloudSync(client, _store, new MarketCloudJournal(Path.Combine(directory, "journal")), directory,
            (events, _) => { restored.AddRange(events); return Task.CompletedTask; }, () => 60, () => true))
        {
            await sync.StartAsync(background: false);
            await sync.QueueRecoveryAsync(instrument, bars, new MarketCoverage(instrument.ConId, "BARS", from, from.AddSeconds(15), false), default);
            await sync.SynchronizeOnceAsync();
            Assert.Empty(Directory.GetFiles(Path.Combine(directory, "market-pending")));

            var covered = await sync.RestoreAsync(instrument, from, from.AddSeconds(15), default);
            Assert.Equal(bars.Select(e => e.Bar!.Close), restored.Select(e => e.Bar!.Close));
            Assert.Equal(from, covered.Min(c => c.From));
            Assert.Equal(from.AddSeconds(15), covered.Max(c => c.To));
        }

        var storage = new CloudStorageClient(client);
        var inventory = await storage.InspectAsync("2026-03-02", "2026-03-02", "all", 0, default);
        var entry = Assert.Single(inventory.Entries);
        Assert.Equal(("2026-03-02", 756733, "3"), (entry.Day, entry.ConId, entry.EventCount));
        Assert.Equal("3", inventory.Total.EventCount);
        var preview = await storage.PreviewAsync("2026-03-02", default);
        Assert.True(await storage.RemoveAsync(preview, default));
        Assert.Empty((await storage.InspectAsync("2026-03-02", "2026-03-02", "all", 0, default)).Entries);
    }
}
