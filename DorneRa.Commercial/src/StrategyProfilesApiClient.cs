/*
 * Calls a cloud strategy-profile HTTP API on behalf of an activated installation. Every public
 * operation builds its request through RequestAsync, which loads the stored credential and
 * attaches it as a bearer token. Response bodies pass through ReadAsync, which caps how many bytes
 * are buffered before deserializing them. Returned entries are checked by Validate and mapped to
 * CloudStrategyProfileEntry values. Writes and deletes send the caller's expected revision in
 * If-Match, and a 409 reply becomes a CloudSettingsConflictException carrying the server's current
 * revision.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>Cloud strategy-profile routes using the installation credential.</summary>
public sealed class StrategyProfilesApiClient : IStrategyProfileCloud
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading;
    /// nesting deeper than 64 levels fails serialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 64 };
    private readonly HttpClient _http;
    private readonly IInstallationCredentialStore _credentials;
    private readonly Uri _base;
    private const int MaximumProfileBytes = 1_000_000;
    private const int MaximumListBytes = 64 * 1024 * 1024;

    public StrategyProfilesApiClient(HttpClient httpClient, CommercialApiOptions options, IInstallationCredentialStore credentials)
    { _http = httpClient; _credentials = credentials; _base = BaseUri(options.BaseUri); }

    private static Uri BaseUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("Cloud strategy profiles require an HTTPS commercial API URL.", nameof(uri));
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!path.EndsWith("/api/v1", StringComparison.Ordinal)) path += "/api/v1";
        return new UriBuilder(uri) { Path = path + "/", Query = string.Empty, Fragment = string.Empty }.Uri;
    }

    public async Task<IReadOnlyList<CloudStrategyProfileEntry>?> ListAsync(CancellationToken cancellationToken = default)
    {
        using var request = await RequestAsync(HttpMethod.Get, "strategy-profiles", cancellationToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 yields null rather than an exception, so callers must handle a null list.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var result = await ReadAsync<ListResponse>(response, MaximumListBytes, cancellationToken);
        // Only schema version 1 is accepted; any other version fails the whole call even when the
        // HTTP status was successful.
        if (result.SchemaVersion != 1) throw new CommercialApiException(response.StatusCode, "Strategy profiles response schema is invalid.");
        return result.Profiles.Select(Validate).ToArray();
    }

    public async Task<CloudStrategyProfileEntry> PutAsync(Guid id, string name, JsonElement profile, long expectedRevision, CancellationToken cancellationToken = default)
    {
        // The size is measured by re-serializing the element, so the 1 MB limit applies to its
        // compact UTF-8 form rather than to the caller's original text.
        if (profile.ValueKind != JsonValueKind.Object || JsonSerializer.SerializeToUtf8Bytes(profile).Length > MaximumProfileBytes)
            throw new ArgumentException("A strategy profile document must be an object no larger than 1 MB.", nameof(profile));
        using var request = await RequestAsync(HttpMethod.Put, $"strategy-profiles/{id:D}", cancellationToken);
        // The revision is sent quoted as an entity tag, so revision 5 becomes "5".
        request.Headers.TryAddWithoutValidation("If-Match", $"\"{expectedRevision}\"");
        request.Content = JsonContent.Create(new { schemaVersion = 1, name, profile }, options: Json);
        return await SendAsync(request, cancellationToken);
    }

    public async Task<CloudStrategyProfileEntry> DeleteAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default)
    {
        using var request = await RequestAsync(HttpMethod.Delete, $"strategy-profiles/{id:D}", cancellationToken);
        request.Headers.TryAddWithoutValidation("If-Match", $"\"{expectedRevision}\"");
        return await SendAsync(request, cancellationToken);
    }

    private async Task<CloudStrategyProfileEntry> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new CloudSettingsConflictException((await ReadAsync<ConflictProblem>(response, 64 * 1024, cancellationToken, allowError: true)).CurrentRevision ?? 0);
        // The cap allows a maximum-size profile plus 64 KiB for the entry's other fields.
        return Validate(await ReadAsync<Entry>(response, 64 * 1024 + MaximumProfileBytes, cancellationToken));
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // The credential is reloaded for every request, so a changed token takes effect on the
        // next call.
        var state = await _credentials.LoadAsync(cancellationToken);
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(state.InstallationToken))
            throw new InvalidOperationException("Cloud strategy profiles require an activated installation credential.");
        return new HttpRequestMessage(method, new Uri(_base, path))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", state.InstallationToken) }
        };
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken, bool allowError = false)
    {
        if (!allowError && !response.IsSuccessStatusCode) throw new CommercialApiException(response.StatusCode, $"Strategy profiles request failed with HTTP {(int)response.StatusCode}.");
        // The Content-Length check rejects oversized bodies early; the loop below checks again
        // because the header may be absent.
        if (response.Content.Headers.ContentLength > maximumBytes) throw new CommercialApiException(response.StatusCode, "Strategy profiles response exceeds the allowed size.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The check runs before writing, so the buffer never grows past maximumBytes.
            if (output.Length + count > maximumBytes) throw new CommercialApiException(response.StatusCode, "Strategy profiles response exceeds the allowed size.");
            output.Write(buffer, 0, count);
        }
        // A JSON null body deserializes to null and is turned into a JsonException, so it surfaces
        // as a CommercialApiException like any other malformed body.
        try { return JsonSerializer.Deserialize<T>(output.ToArray(), Json) ?? throw new JsonException("Empty response."); }
        catch (JsonException ex) { throw new CommercialApiException(response.StatusCode, "Strategy profiles response is invalid: " + ex.Message); }
    }

    private static CloudStrategyProfileEntry Validate(Entry entry)
    {
        // The Deleted flag must match the absence of a profile: a deleted entry carries no profile
        // or a JSON null, and a live entry must carry one. OK is used as the status because the
        // fault lies in the content.
        if (entry.Id == Guid.Empty || entry.Revision < 1L || string.IsNullOrWhiteSpace(entry.Name) ||
            entry.Deleted != ((entry.Profile?.ValueKind ?? JsonValueKind.Null) == JsonValueKind.Null))
            throw new CommercialApiException(HttpStatusCode.OK, "Strategy profile entry is invalid.");
        return new CloudStrategyProfileEntry(entry.Id, entry.Name, entry.Revision, entry.UpdatedAt, entry.Deleted,
            entry.Deleted ? null : entry.Profile!.Value.Clone());
    }

    private sealed record Entry(Guid Id, string Name, long Revision, DateTimeOffset UpdatedAt, bool Deleted, JsonElement? Profile);
    private sealed record ListResponse(int SchemaVersion, List<Entry> Profiles, DateTimeOffset ServerTime);
    private sealed record ConflictProblem(long? CurrentRevision);
}
