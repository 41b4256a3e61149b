/*
 * Reads and replaces one settings document over HTTP, with one resource per instance. The document
 * URI is fixed in the constructor from the licence client's base. RequestAsync loads the bearer
 * token from the credential store before each request. FetchAsync and PutAsync both end in
 * ReadSnapshotAsync, which reuses the licence client's bounded read and parsing. It rejects a
 * snapshot with another schema version, a negative revision, a blank ETag, or a document that is
 * neither an object nor null. A PUT refused with 409 becomes CloudSettingsConflictException
 * carrying the server's current revision.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>
/// One account settings document of the commercial API, <c>/api/v1/settings/{resource}</c>, read
/// with its ETag and replaced whole under If-Match. The installation credential is read on every
/// call.
/// </summary>
public sealed class CommercialSettingsApiClient : ICloudSettingsClient
{
    private readonly HttpClient _http;
    private readonly IInstallationCredentialStore _credentials;
    private readonly bool _optional;
    private readonly Uri _document;

    /// <param name="optional">
    /// When true, a server that does not serve this resource yet (404) yields a null snapshot,
    /// which the synchronizers read as "not available on this server yet".
    /// </param>
    public CommercialSettingsApiClient(
        HttpClient httpClient,
        CommercialApiOptions options,
        IInstallationCredentialStore credentials,
        bool optional,
        CloudSettingsResource resource = CloudSettingsResource.Settings)
    {
        _http = httpClient;
        _credentials = credentials;
        _optional = optional;
        // The segment resolves under the /api/v1/ base, e.g. …/api/v1/settings/connection-catalog;
        // an undefined enum value throws.
        _document = new Uri(CommercialApiClient.ApiBase(options), "settings/" + resource switch
        {
            CloudSettingsResource.Settings => "settings",
            CloudSettingsResource.ConnectionCatalog => "connection-catalog",
            CloudSettingsResource.ConnectionSelection => "connection-selection",
            CloudSettingsResource.SessionDesk => "session-desk",
            _ => throw new ArgumentOutOfRangeException(nameof(resource)),
        });
    }

    public async Task<CloudSettingsSnapshot?> FetchAsync(CancellationToken cancellationToken = default)
    {
        using var request = await RequestAsync(HttpMethod.Get, cancellationToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // With optional set, a 404 returns null before the body is read; otherwise a 404 reaches
        // ReadAsync and becomes a CommercialApiException.
        if (_optional && response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadSnapshotAsync(response, cancellationToken);
    }

    public async Task<CloudSettingsSnapshot> PutAsync(JsonElement document, string expectedETag, CancellationToken cancellationToken = default)
    {
        // Only an object can be written, although a read may return a null document.
        if (document.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("A settings document must be a JSON object.", nameof(document));
        using var request = await RequestAsync(HttpMethod.Put, cancellationToken);
        // The ETag is sent back as it was read, quoted, so a stale write is refused with 409.
        request.Headers.TryAddWithoutValidation("If-Match", expectedETag);
        // The body has the form {schemaVersion, document} with camelCase names.
        request.Content = JsonContent.Create(
            new { schemaVersion = CloudSettingsSnapshot.CurrentSchemaVersion, document }, options: CommercialApiClient.Json);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            long? current = null;
            // An unparsable conflict body raises CommercialApiException inside Deserialize; it is
            // swallowed here, and the conflict then reports revision 0.
            try { current = CommercialApiClient.Deserialize<ConflictProblem>(await response.Content.ReadAsByteArrayAsync(cancellationToken), response.StatusCode).CurrentRevision; }
            catch (CommercialApiException) { }
            throw new CloudSettingsConflictException(current ?? 0);
        }
        return await ReadSnapshotAsync(response, cancellationToken);
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, CancellationToken cancellationToken)
    {
        // The credential is loaded for every request, so a newly activated or replaced token is
        // used without rebuilding the client. A missing id or blank token throws before anything
        // is sent.
        var state = await _credentials.LoadAsync(cancellationToken);
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(state.InstallationToken))
            throw new InvalidOperationException("Cloud settings require an activated installation credential.");
        return new HttpRequestMessage(method, _document)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", state.InstallationToken) },
        };
    }

    private static async Task<CloudSettingsSnapshot> ReadSnapshotAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var snapshot = CommercialApiClient.Deserialize<CloudSettingsSnapshot>(
            await CommercialApiClient.ReadAsync(response, cancellationToken), response.StatusCode);
        if (snapshot.SchemaVersion != CloudSettingsSnapshot.CurrentSchemaVersion || snapshot.Revision < 0
            || string.IsNullOrWhiteSpace(snapshot.ETag)
            || snapshot.Document.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            throw new CommercialApiException(response.StatusCode, "The cloud settings response is invalid.");
        // Clone gives the returned document a backing copy of its own, separate from the parsed
        // response.
        return snapshot with { Document = snapshot.Document.Clone() };
    }

    /// <summary>
    /// Nullable, so a conflict body without currentRevision leaves it null and the exception
    /// reports 0.
    /// </summary>
    private sealed record ConflictProblem(long? CurrentRevision);
}
