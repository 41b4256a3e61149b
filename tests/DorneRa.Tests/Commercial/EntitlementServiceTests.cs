/*
 * Checks EntitlementService when the licence server cannot be reached or reports a time far from
 * the local clock. Entitlements are checked with KeylessVerifier, which has no public keys, so the
 * Forged entitlement can never verify and any access must come from the rules under test.
 */
using System.Net;
using DorneRa.Application.Commercial;
using DorneRa.Commercial;

namespace DorneRa.Tests.Commercial;

public sealed class EntitlementServiceTests
{
    /// <summary>An entitlement whose signature no key verifies (none exists): what a forged cache holds.</summary>
    private static readonly SignedEntitlement Forged = new("eyJhbGciOiJSUzI1NiIsImtpZCI6ImsxIn0.e30.AAAA");

    [Fact]
    public async Task Offline_refresh_falls_back_to_the_secure_cache_which_must_still_verify()
    {
        // Nothing listens on this port: the licence server cannot be reached.
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, and stopping the listener leaves
        // that port closed for the request.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpClient();
        var api = new CommercialApiClient(http, new CommercialApiOptions { BaseUri = new Uri($"https://127.0.0.1:{port}/") });

        var forged = MemoryCredentialStore.Registered(Forged);
        // Kept to show that a rejected cache does not raise the highest trusted time.
        var trusted = forged.State!.HighestTrustedTimeUtc;
        var result = await new EntitlementService(api, forged, LicenceGateTests.KeylessVerifier()).RefreshAsync("1.0.0");
        Assert.False(result.ServerReached);
        Assert.False(result.Access.IsAllowed);
        Assert.Contains("cached entitlement was rejected", result.Access.Reason);
        Assert.Equal(trusted, forged.State!.HighestTrustedTimeUtc);

        // A store without a cached entitlement yields denied access with source None.
        var empty = MemoryCredentialStore.Registered();
        result = await new EntitlementService(api, empty, LicenceGateTests.KeylessVerifier()).GetCachedAccessAsync();
        Assert.False(result.Access.IsAllowed);
        Assert.Equal(EntitlementAccessSource.None, result.Access.Source);
    }

    [Fact]
    public async Task A_server_time_far_from_the_local_clock_blocks_access_before_any_entitlement_is_read()
    {
        var store = MemoryCredentialStore.Registered();
        // The server's time is nine minutes off the local clock.
        var service = new EntitlementService(new SkewedServer(TimeSpan.FromMinutes(9)), store, LicenceGateTests.KeylessVerifier());

        var result = await service.RefreshAsync("1.0.0");
        Assert.True(result.ClockSkewBlocked);
        Assert.Equal(EntitlementAccessStatus.Blocked, result.Access.Status);
        Assert.False(result.Access.IsAllowed);
        // Although the check returned an entitlement, nothing is cached once the skew blocks
        // access.
        Assert.Null(store.State!.CachedEntitlement);

        // The enforced gate wraps the same service and reports the block as a failure that names
        // the system clock.
        var gate = new DesktopCommercialService(CommercialGateMode.Enforced, () => service, "1.0.0");
        var snapshot = await gate.EvaluateAsync();
        Assert.Equal(CommercialGateState.Failed, snapshot.State);
        Assert.Contains("system clock", snapshot.Message);
        Assert.False(gate.IsApplicationAllowed);
    }

    /// <summary>The test's own licence server answer: a check whose server time is off by the given skew.</summary>
    private sealed class SkewedServer(TimeSpan skew) : ICommercialApiClient
    {
        /// <summary>
        /// Every check answers with the Forged entitlement and a server time shifted by the skew
        /// from the current UTC time.
        /// </summary>
        public Task<EntitlementApiResult> CheckAsync(Guid installationId, string installationToken, string appVersion,
            Guid? currentEntitlementId, CancellationToken cancellationToken) =>
            Task.FromResult(new EntitlementApiResult(Forged, DateTimeOffset.UtcNow + skew));

        /// <summary>
        /// The remaining members throw, so any call other than a check fails the test.
        /// </summary>
        public Task<RegistrationApiResult> RegisterAsync(InstallationRegistration registration, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
        public Task<PairingChallenge> CreatePairingAsync(string installationToken, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
        public Task<PairingApiResult> GetPairingAsync(Guid pairingId, string installationToken, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
