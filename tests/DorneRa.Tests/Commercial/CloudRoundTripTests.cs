/*
 * Runs the strategy-profile and workspace-preset clients against a local HttpStandInServer rooted
 * in a temporary directory, using a registered in-memory credential. Each write carries an
 * expected revision, and the test checks revision numbers, conflicts on stale writes, deletion and
 * listing.
 */
using System.Text.Json;
using DorneRa.Application.Commercial;
using DorneRa.Commercial;
using HttpStandIn;

namespace DorneRa.Tests.Commercial;

/// <summary>Cloud jobs behind the gate: the installation credential is placed in the store by the test.</summary>
public sealed class CloudRoundTripTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own directory, which DisposeAsync deletes after the server is
    /// stopped.
    /// </summary>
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
        // Revision 0 creates the profile at revision 1. Repeating the same write with 0 is stale,
        // and the conflict reports 1 as the current revision.
        Assert.Equal(1, (await profiles.PutAsync(id, "Breakout", body, 0)).Revision);
        Assert.Equal(1, (await Assert.ThrowsAsync<CloudSettingsConflictException>(() => profiles.PutAsync(id, "Breakout", body, 0))).CurrentRevision);
        // Deleting at revision 1 returns no profile, yet listing still returns the entry, now at
        // revision 2.
        var deleted = await profiles.DeleteAsync(id, 1);
        Assert.True(deleted.Deleted);
        Assert.Null(deleted.Profile);
        Assert.Equal(2, Assert.Single((await profiles.ListAsync())!).Revision);

        var presets = new WorkspacePresetsApiClient(_http, _options, _store);
        // Presets use a string id, and the stored body comes back unchanged in Preset.
        var preset = await presets.PutAsync("morning.desk", "Morning desk", body, 0);
        Assert.Equal("breakout", preset.Preset!.Value.GetProperty("entry").GetString());
        await Assert.ThrowsAsync<CloudSettingsConflictException>(() => presets.PutAsync("morning.desk", "Morning desk", body, 0));
        Assert.Equal("Morning desk", Assert.Single((await presets.ListAsync())!).Name);
    }
}
