/*
 * Provides an in-memory IInstallationCredentialStore shared by the commercial tests, plus gate
 * tests for DesktopCommercialService in enforced and development-disabled modes. Each
 * LicenceGateTests instance starts an HttpStandInServer on a temporary directory. It builds gates
 * whose EntitlementService talks to that server and verifies with KeylessVerifier. The tests
 * expect registration, pairing and refresh all to be refused and the application never to be
 * allowed.
 */
using System.Net;
using DorneRa.Application.Commercial;
using DorneRa.Commercial;
using HttpStandIn;

namespace DorneRa.Tests.Commercial;

/// <summary>The test's own credential store: the platform keyring is not available here.</summary>
internal sealed class MemoryCredentialStore : IInstallationCredentialStore
{
    /// <summary>
    /// The whole credential state lives here: LoadAsync returns it, SaveAsync replaces it and
    /// DeleteAsync sets it to null.
    /// </summary>
    public InstallationCredentialState? State { get; set; }
    public Task<InstallationCredentialState?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);
    public Task SaveAsync(InstallationCredentialState state, CancellationToken cancellationToken = default) { State = state; return Task.CompletedTask; }
    public Task DeleteAsync(CancellationToken cancellationToken = default) { State = null; return Task.CompletedTask; }

    /// <summary>A registered installation whose token the cloud stand-in accepts.</summary>
    public static MemoryCredentialStore Registered(SignedEntitlement? cached = null) => new()
    {
        State = new()
        {
            InstallationId = Guid.NewGuid(),
            InstallationToken = Guid.NewGuid().ToString("D"),
            DeviceKey = DeviceKeyDerivation.CreateRawKey(),
            CachedEntitlement = cached,
            HighestTrustedTimeUtc = DateTimeOffset.UtcNow,
        },
    };
}

public sealed class LicenceGateTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets a new directory, and DisposeAsync stops the server before deleting
    /// it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("dornera-licence-").FullName;
    private HttpStandInServer _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _server = await HttpStandInServer.StartAsync(_data);
        _http = new HttpClient(_server.CreateTrustingHandler());
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }

    /// <summary>Verifier with the configured issuer and audience; no key exists for the licence check.</summary>
    internal static EntitlementVerifier KeylessVerifier() => new(new EntitlementVerificationOptions
    {
        Issuer = "https://licensing.dornera.example",
        Audience = "dornera-desktop",
        PublicKeysById = new Dictionary<string, string>(),
    });

    /// <summary>
    /// The factory builds an EntitlementService bound to the given store and the local server.
    /// </summary>
    private DesktopCommercialService Gate(MemoryCredentialStore store) => new(
        CommercialGateMode.Enforced,
        () => new EntitlementService(new CommercialApiClient(_http, new CommercialApiOptions { BaseUri = _server.BaseUri }), store, KeylessVerifier()),
        "1.0.0");

    [Fact]
    public async Task Registration_pairing_and_refresh_are_refused_by_the_licence_server_and_the_gate_stays_closed()
    {
        // An empty store means no installation is registered yet.
        var store = new MemoryCredentialStore();
        var gate = Gate(store);

        // The server refuses activation with 403, and the result carries the problem type, the
        // failure kind and a correlation id.
        var activation = await gate.ActivateAsync(new InstallationRegistration { AppVersion = "1.0.0", DeviceKey = "" });
        Assert.Equal(CommercialGateState.Failed, activation.State);
        Assert.Contains("licence service is not available", activation.Message);
        Assert.Equal(403, activation.HttpStatus);
        Assert.Equal("https://vendor.example/problems/licence-service-unavailable", activation.ProblemType);
        Assert.Equal(CommercialFailureKind.RequestRejected, activation.FailureKind);
        Assert.False(string.IsNullOrEmpty(activation.CorrelationId));
        Assert.False(gate.IsApplicationAllowed);
        // The raw device key was kept before the refused call, so a retry keeps the same identity.
        Assert.True(DeviceKeyDerivation.IsValidRawKey(store.State!.DeviceKey));
        // No installation id was issued, so it stays Guid.Empty.
        Assert.Equal(Guid.Empty, store.State.InstallationId);

        var registered = MemoryCredentialStore.Registered();
        gate = Gate(registered);
        // Even a registered installation is refused pairing, and no pairing is returned.
        var pairing = await gate.PairAsync();
        Assert.Equal(CommercialGateState.Failed, pairing.State);
        Assert.Equal(403, pairing.HttpStatus);
        Assert.Null(pairing.Pairing);

        // Evaluation ends in ActivationRequired with a Relink resolution, and access stays denied.
        var evaluation = await gate.EvaluateAsync();
        Assert.Equal(CommercialGateState.ActivationRequired, evaluation.State);
        Assert.Equal(CommercialResolution.Relink, evaluation.Resolution);
        Assert.False(evaluation.Access!.IsAllowed);
        Assert.False(gate.IsApplicationAllowed);
    }

    [Fact]
    public async Task A_disabled_mode_does_not_open_the_gate()
    {
        var disabled = new CommercialRuntimeConfiguration
        {
            Mode = CommercialGateMode.DevelopmentDisabled,
            ApiBaseUri = _server.BaseUri,
            Issuer = "https://licensing.dornera.example",
            Audience = "dornera-desktop",
            PublicKeysById = new Dictionary<string, string>(),
        };
        // This configuration passes Validate, which reports no problem by returning null.
        Assert.Null(disabled.Validate());
        var gate = new DesktopCommercialService(disabled.Mode, () => disabled.CreateService(_http, _data), "1.0.0");
        // In DevelopmentDisabled mode the gate reports Disabled yet still does not allow the
        // application, and no settings client can be created.
        Assert.Equal(CommercialGateState.Disabled, (await gate.EvaluateAsync()).State);
        Assert.False(gate.IsApplicationAllowed);
        Assert.Throws<InvalidOperationException>(() => disabled.CreateSettingsClient(_http, _data));
    }
}
