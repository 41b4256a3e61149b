/*
 * Sends JSON requests to the licence endpoints and turns their bodies into application results.
 * Each public call goes through SendAsync. SendAsync resolves a relative path against the /api/v1/
 * base that ApiBase builds once in the constructor, and adds a bearer token when one is given. It
 * then reads the body under the size cap of ReadAsync and parses it with Deserialize. The settings
 * client shares Json, ApiBase, ReadAsync and Deserialize, so both clients raise
 * CommercialApiException for a refused or unparsable response. Each result is then checked for
 * required fields, and a blank entitlement string becomes null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

/// <summary>
/// The licence service of the commercial API: registration, entitlement check and device pairing,
/// under <c>/api/v1/</c> of the configured HTTPS base address. Any refusal becomes a
/// <see cref="CommercialApiException"/> carrying the problem type, detail and correlation id.
/// </summary>
public sealed class CommercialApiClient : ICommercialApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; the converter reads
    /// and writes enum values as their names rather than numbers.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// 256 × 1024 = 262,144 bytes, the limit for both the declared Content-Length and the buffered
    /// body.
    /// </summary>
    private const int MaximumResponseBytes = 256 * 1024;
    private readonly HttpClient _http;
    private readonly Uri _base;

    public CommercialApiClient(HttpClient httpClient, CommercialApiOptions options)
    {
        _http = httpClient;
        // ApiBase throws ArgumentException for an insecure or credential-bearing address, so a bad
        // configuration fails when the client is built rather than at the first call.
        _base = ApiBase(options);
    }

    public async Task<RegistrationApiResult> RegisterAsync(InstallationRegistration registration, CancellationToken cancellationToken)
    {
        var result = await SendAsync<RegistrationResponse>(HttpMethod.Post, "installations", null, registration, cancellationToken);
        // Both the id and the token must be present; a 200 answer missing either still throws,
        // with status OK. A missing status is read as PENDING.
        if (result.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(result.InstallationToken))
            throw new CommercialApiException(HttpStatusCode.OK, "The registration response did not identify the installation.");
        return new(result.InstallationId, result.InstallationToken, Signed(result.Entitlement), result.ServerTimeUtc,
            result.Status ?? "PENDING");
    }

    public async Task<EntitlementApiResult> CheckAsync(
        Guid installationId,
        string installationToken,
        string appVersion,
        Guid? currentEntitlementId,
        CancellationToken cancellationToken)
    {
        // The anonymous object is serialized as installationId, appVersion and
        // currentEntitlementId. A missing status in the answer is read as ACTIVE.
        var result = await SendAsync<EntitlementResponse>(HttpMethod.Post, "entitlements/check", installationToken,
            new { installationId, appVersion, currentEntitlementId }, cancellationToken);
        return new(Signed(result.Entitlement), result.ServerTimeUtc, result.Status ?? "ACTIVE", result.AccountEmail,
            result.AccountContextKnown);
    }

    public async Task<PairingChallenge> CreatePairingAsync(string installationToken, CancellationToken cancellationToken)
    {
        var result = await SendAsync<PairingResponse>(HttpMethod.Post, "pairings", installationToken, new { }, cancellationToken);
        // The desktop opens only an HTTPS verification address.
        if (result.PairingId == Guid.Empty || string.IsNullOrWhiteSpace(result.UserCode)
            || result.VerificationUri is not { IsAbsoluteUri: true } uri || uri.Scheme != Uri.UriSchemeHttps)
            throw new CommercialApiException(HttpStatusCode.OK, "The pairing response is invalid.");
        // The poll interval is kept between 1 and 60 seconds: 0 becomes 1 s, 300 becomes 60 s, 5
        // stays 5 s.
        return new()
        {
            PairingId = result.PairingId,
            UserCode = result.UserCode,
            VerificationUri = uri,
            ExpiresAtUtc = result.ExpiresAtUtc,
            PollAfter = TimeSpan.FromSeconds(Math.Clamp(result.PollAfterSeconds, 1, 60)),
        };
    }

    public async Task<PairingApiResult> GetPairingAsync(Guid pairingId, string installationToken, CancellationToken cancellationToken)
    {
        // The D format writes the id as hyphenated hex digits without braces, e.g.
        // pairings/0f8fad5b-d9cb-469f-a165-70867728950e.
        var result = await SendAsync<PairingStatusResponse>(HttpMethod.Get, $"pairings/{pairingId:D}", installationToken, null,
            cancellationToken);
        return new(result.Status, Signed(result.Entitlement));
    }

    /// <summary>
    /// The <c>/api/v1/</c> base of the commercial API. Plain HTTP is accepted only for a loopback
    /// address when the options allow it for development; user info is never accepted.
    /// </summary>
    internal static Uri ApiBase(CommercialApiOptions options)
    {
        var uri = options.BaseUri;
        var secure = uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps
            || options.AllowInsecureLoopbackForDevelopment && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        if (!secure || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("The commercial API requires an HTTPS URL without embedded credentials.", nameof(options));
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!path.EndsWith("/api/v1", StringComparison.Ordinal)) path += "/api/v1";
        return new UriBuilder(uri) { Path = path + "/", Query = string.Empty, Fragment = string.Empty }.Uri;
    }

    /// <summary>Reads a bounded body; a refusal is turned into a <see cref="CommercialApiException"/>.</summary>
    internal static async Task<byte[]> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared length over the cap is refused before any body is read; a body without
        // Content-Length is still bounded by the buffered load that follows.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            throw new CommercialApiException(response.StatusCode, "The commercial API response is too large.");
        await response.Content.LoadIntoBufferAsync(MaximumResponseBytes, cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return body;
        // A refusal body that is not problem JSON is ignored. The body's correlation id wins over
        // the X-Correlation-Id header. The message falls back from detail, to title, to a generic
        // text such as "HTTP 503".
        Problem? problem = null;
        try { problem = JsonSerializer.Deserialize<Problem>(body, Json); }
        catch (JsonException) { }
        var correlationId = problem?.CorrelationId
            ?? (response.Headers.TryGetValues("X-Correlation-Id", out var values) ? values.FirstOrDefault() : null);
        throw new CommercialApiException(
            response.StatusCode,
            problem?.Detail ?? problem?.Title ?? $"The commercial API answered HTTP {(int)response.StatusCode}.",
            correlationId,
            problem?.Type);
    }

    internal static T Deserialize<T>(byte[] body, HttpStatusCode status)
    {
        // A body of JSON null deserializes to null; it is turned into a JsonException so it is
        // reported like malformed JSON, with the response status kept.
        try { return JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException("Empty response."); }
        catch (JsonException exception)
        {
            throw new CommercialApiException(status, "The commercial API response is invalid: " + exception.Message);
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken cancellationToken)
    {
        // The path is relative, so "entitlements/check" resolves to …/api/v1/entitlements/check.
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // ResponseHeadersRead leaves the body unread here, so ReadAsync's cap governs how much is
        // taken in. Both request and response are disposed when the method ends.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        return Deserialize<T>(await ReadAsync(response, cancellationToken), response.StatusCode);
    }

    /// <summary>
    /// A null, empty or whitespace token means no entitlement was issued.
    /// </summary>
    private static SignedEntitlement? Signed(string? jws) => string.IsNullOrWhiteSpace(jws) ? null : new(jws);

    private sealed record Problem(string? Type, string? Title, string? Detail, string? CorrelationId);
    private sealed record RegistrationResponse(Guid InstallationId, string InstallationToken, string? Entitlement,
        DateTimeOffset ServerTimeUtc, string? Status);
    private sealed record EntitlementResponse(string? Entitlement, DateTimeOffset ServerTimeUtc, string? Status,
        string? AccountEmail, bool AccountContextKnown);
    private sealed record PairingResponse(Guid PairingId, string UserCode, Uri? VerificationUri, DateTimeOffset ExpiresAtUtc,
        int PollAfterSeconds);
    private sealed record PairingStatusResponse(PairingStatus Status, string? Entitlement);
}
