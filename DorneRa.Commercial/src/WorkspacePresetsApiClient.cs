/*
 * Calls the commercial API's workspace-presets endpoints over HTTPS with a Bearer installation
 * token that is loaded from the credential store for every request. List, put and delete each
 * build their request through RequestAsync and send it with headers-first completion. ReadAsync
 * then reads the body under a size cap while streaming and turns a bad status or bad JSON into
 * CommercialApiException. Put and delete send the expected revision in If-Match, and a 409 becomes
 * CloudSettingsConflictException carrying the server's current revision. Every returned entry
 * passes Validate, which checks the id, revision, name and deleted/preset consistency and clones
 * the preset.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>使用安装凭据的工作区预设客户端。</summary>
public sealed class WorkspacePresetsApiClient : IWorkspacePresetCloud
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; MaxDepth caps JSON nesting
    /// at 64.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 64 };
    /// <summary>
    /// Limit for one serialized preset document; single-entry responses get 64 KiB on top of this.
    /// </summary>
    private const int MaximumPresetBytes = 1_000_000;
    /// <summary>
    /// Cap on the list response body: 210 MiB, which is 220,200,960 bytes.
    /// </summary>
    private const int MaximumListBytes = 210 * 1024 * 1024;
    private readonly HttpClient _http;
    private readonly IInstallationCredentialStore _credentials;
    private readonly Uri _base;

    public WorkspacePresetsApiClient(HttpClient httpClient, CommercialApiOptions options, IInstallationCredentialStore credentials)
    {
        _http = httpClient;
        _credentials = credentials;
        _base = BaseUri(options.BaseUri);
    }

    private static Uri BaseUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("Cloud workspace presets require an HTTPS commercial API URL.", nameof(uri));
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!path.EndsWith("/api/v1", StringComparison.Ordinal)) path += "/api/v1";
        // The trailing slash matters: without it, resolving "workspace-presets" against the base
        // would replace the v1 segment instead of appending to it.
        return new UriBuilder(uri) { Path = path + "/", Query = string.Empty, Fragment = string.Empty }.Uri;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CloudWorkspacePresetEntry>?> ListAsync(CancellationToken cancellationToken = default)
    {
        using var request = await RequestAsync(HttpMethod.Get, "workspace-presets", cancellationToken).ConfigureAwait(false);
        // ResponseHeadersRead returns once the headers arrive, so the body is only pulled later in
        // ReadAsync under its size limit.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A 404 is reported as null rather than thrown; any other non-success status throws inside
        // ReadAsync.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var result = await ReadAsync<ListResponse>(response, MaximumListBytes, cancellationToken).ConfigureAwait(false);
        // Only schema version 1 is accepted; any other version is treated as an invalid response.
        if (result.SchemaVersion != 1) throw new CommercialApiException(response.StatusCode, "Workspace presets response schema is invalid.");
        // Each entry is validated, so a single bad entry fails the whole list.
        return result.Presets.Select(Validate).ToArray();
    }

    /// <inheritdoc />
    public async Task<CloudWorkspacePresetEntry> PutAsync(string id, string name, JsonElement preset, long expectedRevision, CancellationToken cancellationToken = default)
    {
        if (!WorkspacePresetIdentity.IsValid(id)) throw new ArgumentException("Invalid workspace preset identity.", nameof(id));
        // The 1,000,000-byte limit is measured on the element serialized to UTF-8.
        if (preset.ValueKind != JsonValueKind.Object || JsonSerializer.SerializeToUtf8Bytes(preset).Length > MaximumPresetBytes)
            throw new ArgumentException("A workspace preset document must be an object no larger than 1 MB.", nameof(preset));
        using var request = await RequestAsync(HttpMethod.Put, $"workspace-presets/{id}", cancellationToken).ConfigureAwait(false);
        // The revision is sent as a quoted entity tag, so revision 7 becomes "7".
        request.Headers.TryAddWithoutValidation("If-Match", $"\"{expectedRevision}\"");
        request.Content = JsonContent.Create(new { schemaVersion = 1, name, preset }, mediaType: null, Json);
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<CloudWorkspacePresetEntry> DeleteAsync(string id, long expectedRevision, CancellationToken cancellationToken = default)
    {
        if (!WorkspacePresetIdentity.IsValid(id)) throw new ArgumentException("Invalid workspace preset identity.", nameof(id));
        using var request = await RequestAsync(HttpMethod.Delete, $"workspace-presets/{id}", cancellationToken).ConfigureAwait(false);
        request.Headers.TryAddWithoutValidation("If-Match", $"\"{expectedRevision}\"");
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by put and delete: a 409 body is parsed even though it is an error status; any other
    /// failure status throws through ReadAsync's success check.
    /// </summary>
    private async Task<CloudWorkspacePresetEntry> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var conflict = await ReadAsync<ConflictProblem>(response, 64 * 1024, cancellationToken, allowError: true).ConfigureAwait(false);
            // A conflict body without currentRevision is reported as revision 0.
            throw new CloudSettingsConflictException(conflict.CurrentRevision ?? 0);
        }
        // The entry limit is 1,000,000 + 65,536 = 1,065,536 bytes, leaving room for the id, name
        // and other fields around the preset.
        return Validate(await ReadAsync<Entry>(response, MaximumPresetBytes + 64 * 1024, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Credentials are loaded fresh for every request, so a saved or deleted credential takes
    /// effect on the next call; missing state, an empty id or a blank token throws before any
    /// network traffic.
    /// </summary>
    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var state = await _credentials.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(state.InstallationToken))
            throw new InvalidOperationException("Cloud workspace presets require an activated installation credential.");
        // Only the token is transmitted; the installation id is checked but never sent.
        return new HttpRequestMessage(method, new Uri(_base, path))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", state.InstallationToken) },
        };
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken, bool allowError = false)
    {
        if (!allowError && !response.IsSuccessStatusCode)
            throw new CommercialApiException(response.StatusCode, $"Workspace presets request failed with HTTP {(int)response.StatusCode}.");
        // A declared Content-Length over the limit fails before any reading; when no length is
        // declared the comparison is false, and the streaming check below enforces the limit
        // instead.
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new CommercialApiException(response.StatusCode, "Workspace presets response exceeds the allowed size.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so no more than maximumBytes are ever buffered; e.g.
            // with a 64 KiB limit, 60 KiB already buffered plus an 8 KiB read throws.
            if (output.Length + read > maximumBytes)
                throw new CommercialApiException(response.StatusCode, "Workspace presets response exceeds the allowed size.");
            output.Write(buffer, 0, read);
        }
        // A JSON literal null is reported as an empty response, and every JsonException is
        // rewrapped with the response status.
        try { return JsonSerializer.Deserialize<T>(output.ToArray(), Json) ?? throw new JsonException("Empty response."); }
        catch (JsonException exception)
        { throw new CommercialApiException(response.StatusCode, "Workspace presets response is invalid: " + exception.Message); }
    }

    /// <summary>
    /// Requires a valid id, revision at least 1 and a non-blank name, and requires Deleted to be
    /// true exactly when Preset is absent or JSON null; e.g. Deleted false with a null preset
    /// fails, and so does Deleted true with an object preset.
    /// </summary>
    private static CloudWorkspacePresetEntry Validate(Entry entry)
    {
        if (!WorkspacePresetIdentity.IsValid(entry.Id) || entry.Revision < 1 || string.IsNullOrWhiteSpace(entry.Name)
            || entry.Deleted != (entry.Preset is not { ValueKind: not JsonValueKind.Null }))
            throw new CommercialApiException(HttpStatusCode.OK, "Workspace preset entry is invalid.");
        return new CloudWorkspacePresetEntry(
            entry.Id, entry.Name, entry.Revision, entry.UpdatedAt, entry.Deleted, entry.Deleted ? null : entry.Preset!.Value.Clone());
    }

    /// <summary>
    /// Wire shapes read with the Web options; a missing Preset or CurrentRevision property
    /// deserializes as null.
    /// </summary>
    private sealed record Entry(string Id, string Name, long Revision, DateTimeOffset UpdatedAt, bool Deleted, JsonElement? Preset);
    private sealed record ListResponse(int SchemaVersion, List<Entry> Presets, DateTimeOffset ServerTime);
    private sealed record ConflictProblem(long? CurrentRevision);
}
