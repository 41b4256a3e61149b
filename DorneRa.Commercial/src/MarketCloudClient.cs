/*
 * Talks to the market cloud over HTTPS. It sends JSON requests, uploads zstd-compressed NDJSON
 * event batches and streams large downloads. Every request goes through SendPacedAsync, which has
 * two lanes: GETs take the read gate and POSTs take the write gate. Each lane spaces its own
 * requests. POSTs to the market-events path instead draw from a token bucket and honour a 429
 * backoff. UploadAsync builds and size-checks the batch, then holds the upload gate for the whole
 * exchange. On a 409 it pages the server's stored rows back through the read lane to decide
 * whether the batch already counts as delivered.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorneRa.Application.Abstractions;
using DorneRa.Application.MarketEvents;

namespace DorneRa.Commercial;

/// <summary>HTTPS sync transport with two independent pacing lanes. Uploads never wait behind Query browsing.</summary>
public sealed class MarketCloudClient
{
    /// <summary>
    /// SendPacedAsync compares a request's AbsolutePath to this exact value to decide whether the
    /// market-write token bucket applies.
    /// </summary>
    public const string MarketEventsPath = "/api/v2/market-events";
    /// <summary>
    /// Compared against the compressed Content-Length before sending, and quoted in
    /// MarketBatchTooLargeException's message.
    /// </summary>
    public const int MaxCompressedBatchBytes = 1048576;

    private readonly HttpClient _http;
    private readonly Uri _origin;
    private readonly IInstallationCredentialStore _credentials;
    /// <summary>
    /// Null means default pacing: 1050 ms between requests in each lane, with market-event POSTs
    /// paced by the token bucket instead. A value replaces both rules and turns the bucket off.
    /// </summary>
    private readonly TimeSpan? _requestInterval;
    /// <summary>
    /// Serializes whole uploads, including conflict verification, while the read and write gates
    /// only serialize individual sends.
    /// </summary>
    private readonly SemaphoreSlim _uploadGate = new(1, 1);
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Stopwatch timestamps of when the last write or read finished. Zero means no request has been
    /// sent yet, so the first one never waits.
    /// </summary>
    private long _lastWrite;
    private long _lastRead;

    /// <summary>
    /// Token bucket: it starts full at 40 credits and refills 0.9 per second, so 40 uploads can go
    /// at once, then about one every 1.11 s.
    /// </summary>
    private const int MarketWriteBurst = 40;
    private const double MarketWritesPerSecond = 0.9;
    private double _marketWriteCredits = MarketWriteBurst;
    private long _marketWriteRefillAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// Start and length of the backoff recorded after a 429 on a market write. A zero start means
    /// none has been recorded.
    /// </summary>
    private long _marketWriteBackoffAt;
    private TimeSpan _marketWriteBackoff;
    /// <summary>
    /// Web defaults give camelCase property names; used for JSON request bodies and the batch
    /// header line.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public MarketCloudClient(
        HttpClient http,
        Uri origin,
        IInstallationCredentialStore credentials,
        TimeSpan? requestInterval = default)
    {
        _http = http;
        _origin = origin;
        _credentials = credentials;
        _requestInterval = requestInterval;
    }

    /// <summary>Gets the sync scope used by account switching. Throws when the desk is not activated.</summary>
    public async Task<string> CacheScopeAsync(CancellationToken token) =>
        (await Task.Run(() => _credentials.LoadAsync(token), token).ConfigureAwait(false) ?? throw new InvalidOperationException("Activate DorneRa before synchronizing market data.")).InstallationId.ToString("N");

    /// <summary>
    /// A null body produces null content, which SendContentAsync sends as a GET on the read lane.
    /// Otherwise the body is POSTed as JSON on the write lane.
    /// </summary>
    public Task<JsonElement> SendAsync(string path, object body, CancellationToken token) =>
        SendContentAsync(path, body is null ? null : JsonContent.Create(body, options: Json), token);

    private async Task<JsonElement> SendContentAsync(string path, HttpContent content, CancellationToken token)
    {
        // The method owns the content and disposes it even when credentials are missing or the
        // origin is rejected.
        using var _ = content;
        var credentials = await Task.Run(() => _credentials.LoadAsync(token), token).ConfigureAwait(false) ?? throw new InvalidOperationException("Activate DorneRa before synchronizing market data.");
        // Checked on every request before the bearer token is attached: the origin must be https
        // and carry no user info.
        if (_origin.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(_origin.UserInfo))
            throw new InvalidOperationException("Market sync requires HTTPS.");
        using var request = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_origin, path));
        request.Headers.Authorization = new("Bearer", credentials.InstallationToken);
        request.Content = content;
        using var response = await SendPacedAsync(request, content is null, token);
        if (!response.IsSuccessStatusCode)
        {
            string? detail = null;
            try
            {
                await using var error = await response.Content.ReadAsStreamAsync(token);
                // Reads at most 8192 bytes of the error body. A truncated or non-JSON body throws
                // JsonException, which is caught so the message falls back to the status code.
                var buffer = new byte[8192]; int length = await error.ReadAtLeastAsync(buffer, buffer.Length, false, token);
                using var problem = JsonDocument.Parse(buffer.AsMemory(0, length));
                if (problem.RootElement.TryGetProperty("detail", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: <= 1000 } text) detail = text;
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
            // The status code is kept on the exception so UploadAsync can tell 413 and 409 apart.
            throw new HttpRequestException($"DorneRa Cloud Storage : {detail ?? $"HTTP {(int)response.StatusCode}"}. Local data is retained.", null, response.StatusCode);
        }
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer2 = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer2, token)) > 0)
        {
            // Checked before writing, so the buffered response never exceeds 8 MiB (8,388,608
            // bytes).
            if (output.Length + read > 8_388_608) throw new InvalidDataException("Market cloud response is too large.");
            output.Write(buffer2, 0, read);
        }
        using var document = JsonDocument.Parse(output.ToArray());
        // Cloned because the document, and the memory behind its elements, is disposed when the
        // method returns.
        return document.RootElement.Clone();
    }

    /// <summary>Streams a large historical-data download into app-owned storage.</summary>
    public async Task DownloadAsync(string path, Func<Stream, Task> consume, CancellationToken token)
    {
        var credentials = await _credentials.LoadAsync(token) ?? throw new InvalidOperationException("Activer DorneRa pour télécharger les données.");
        if (_origin.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(_origin.UserInfo))
            throw new InvalidOperationException("Market sync requires HTTPS.");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, path));
        request.Headers.Authorization = new("Bearer", credentials.InstallationToken);
        // Uses the read lane with headers-only completion. The body is streamed, so consume must
        // finish reading before this method returns and disposes the response.
        using var response = await SendPacedAsync(request, true, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Téléchargement indisponible (HTTP {(int)response.StatusCode}). Actualiser l’inventaire puis réessayer.", null, response.StatusCode);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        await consume(input);
    }

    private async Task<HttpResponseMessage> SendPacedAsync(HttpRequestMessage request, bool read, CancellationToken token)
    {
        // A separate gate per lane means a GET never queues behind a POST, and the reverse.
        var gate = read ? _readGate : _writeGate;
        await gate.WaitAsync(token);
        try
        {
            var marketWrite = !read && request.RequestUri?.AbsolutePath == MarketEventsPath;

            var lastSent = read ? _lastRead : _lastWrite;
            // Example with no interval set: a read starting 300 ms after the previous read
            // finished waits 750 ms. Market writes get zero fixed spacing and rely on the bucket.
            var pace = _requestInterval ?? (marketWrite ? TimeSpan.Zero : TimeSpan.FromMilliseconds(1050));
            if (lastSent != 0)
            {
                var delay = pace - Stopwatch.GetElapsedTime(lastSent);
                if (delay > TimeSpan.Zero) await Task.Delay(delay, token);
            }
            // The bucket is waited on while holding the write gate, so other writes queue behind
            // it. The credit fields are therefore only touched by one caller at a time.
            if (marketWrite) await WaitForMarketWriteCreditAsync(token);
            token.ThrowIfCancellationRequested();
            try
            {
                var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                // Retry-After may be a delta or an HTTP date. A past date gives a negative wait,
                // and that case, or a missing header, falls back to one minute.
                if (marketWrite && response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = response.Headers.RetryAfter;
                    TimeSpan? retryDelay = retryAfter?.Delta ?? retryAfter?.Date - DateTimeOffset.UtcNow;
                    _marketWriteBackoff = retryDelay is { } wait && wait > TimeSpan.Zero ? wait : TimeSpan.FromMinutes(1);
                    _marketWriteBackoffAt = Stopwatch.GetTimestamp();
                }
                return response;
            }
            finally
            {
                // Runs in finally, so failed and cancelled sends also start the spacing interval.
                // Pace is measured from when a request finished, not when it started.
                var finished = Stopwatch.GetTimestamp();
                if (read) _lastRead = finished;
                else _lastWrite = finished;
            }
        }
        finally { gate.Release(); }
    }

    private async Task WaitForMarketWriteCreditAsync(CancellationToken token)
    {
        // While a backoff is active the request fails at once without being sent. UploadAsync does
        // not catch 429, so the error reaches its caller.
        if (_marketWriteBackoffAt != 0 &&
            Stopwatch.GetElapsedTime(_marketWriteBackoffAt) < _marketWriteBackoff)
        {
            throw new HttpRequestException(
                "Market upload rate limited; local data is retained.",
                null,
                HttpStatusCode.TooManyRequests);
        }

        // The caller may have opted out of fixed pacing explicitly. Preserve that: use the 429
        // backoff above, but do not turn an opt-out into invisible 1.1 s waits.
        if (_requestInterval is not null) return;

        while (true)
        {
            var now = Stopwatch.GetTimestamp();
            // Refill example: 0.4 credits plus 0.5 s × 0.9 gives 0.85. That is below 1, so the
            // wait is (1 − 0.85) / 0.9 ≈ 0.167 s. The total is capped at 40.
            _marketWriteCredits = Math.Min(
                MarketWriteBurst,
                _marketWriteCredits +
                Stopwatch.GetElapsedTime(_marketWriteRefillAt, now).TotalSeconds *
                MarketWritesPerSecond);
            _marketWriteRefillAt = now;

            if (_marketWriteCredits >= 1)
            {
                _marketWriteCredits -= 1;
                return;
            }

            var delay = TimeSpan.FromSeconds(
                (1 - _marketWriteCredits) / MarketWritesPerSecond);
            // A minimum 1 ms delay keeps the loop from spinning. The loop refills and rechecks
            // after each wake.
            await Task.Delay(
                delay < TimeSpan.FromMilliseconds(1)
                    ? TimeSpan.FromMilliseconds(1)
                    : delay,
                token);
        }
    }

    /// <summary>POST batch with byte-preserving rows and an idempotency key.</summary>
    public async Task UploadAsync(
        Guid sourceId,
        string batchKey,
        IReadOnlyList<MarketCloudEvent> events,
        IReadOnlyList<MarketCoverage> coverage,
        CancellationToken token,
        bool verifyConflict = true)
    {
        if (sourceId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(sourceId));
        ArgumentException.ThrowIfNullOrWhiteSpace(batchKey);
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(coverage);

        // The batch is built and compressed before taking the upload gate, so compression never
        // holds up another upload.
        var content = Body(sourceId, batchKey, events, coverage);
        // A batch over the server's limit is refused before it is sent; the caller halves it.
        if (content.Headers.ContentLength > MaxCompressedBatchBytes)
        {
            content.Dispose();
            throw new MarketBatchTooLargeException(events.Count);
        }
        await _uploadGate.WaitAsync(token);
        // SendContentAsync takes ownership of the content and disposes it.
        try { await SendContentAsync(MarketEventsPath, content, token); }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.RequestEntityTooLarge)
        {
            // A server-side 413 becomes the same exception as the local size check, so callers
            // handle both alike.
            throw new MarketBatchTooLargeException(events.Count);
        }
        catch (HttpRequestException exception) when (verifyConflict && exception.StatusCode == HttpStatusCode.Conflict)
        {
            // The server already holds some of these sequences with other bytes. The batch counts
            // as delivered only when every row is confirmed identical in substance.
            if (!await ConfirmExistingJournalAsync(sourceId, events, token)) throw;
        }
        finally { _uploadGate.Release(); }
    }

    /// <summary>
    /// Builds the NDJSON batch (a header line followed by one stored row per event) and compresses
    /// it with zstd.
    /// </summary>
    internal static ByteArrayContent Body(
        Guid sourceId,
        string batchKey,
        IReadOnlyList<MarketCloudEvent> events,
        IReadOnlyList<MarketCoverage> coverage)
    {
        var ndjson = new StringBuilder();
        // The header line carries version 2, the source, the batch key and coverage bounds
        // converted to UTC.
        ndjson.Append(JsonSerializer.Serialize(
            new
            {
                version = 2,
                sourceId,
                batchKey,
                coverage = coverage.Select(c => new
                {
                    c.ConId,
                    stream = c.Stream,
                    from = c.From.ToUniversalTime(),
                    to = c.To.ToUniversalTime(),
                    c.Empty
                })
            },
            Json)).Append('\n');

        // Each event's stored Row string is appended as is, not re-serialized.
        foreach (var item in events) ndjson.Append(item.Row).Append('\n');
        var raw = Encoding.UTF8.GetBytes(ndjson.ToString());
        // The buffer is sized for the worst case. The checked cast throws OverflowException if
        // that bound exceeds int.MaxValue.
        var buffer = new byte[checked((int)ZstandardEncoder.GetMaxCompressedLength(raw.Length))];
        if (!ZstandardEncoder.TryCompress(raw, buffer, out var compressedLength, 9, 24))
            throw new InvalidOperationException("Market batch compression failed.");

        // Only the first compressedLength bytes of the buffer are sent.
        var content = new ByteArrayContent(buffer, 0, compressedLength);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
        // Content-Encoding marks the body as compressed, while the content type describes the
        // decompressed lines.
        content.Headers.ContentEncoding.Add("zstd");
        return content;
    }

    /// <summary>
    /// Confirms, per contract/family/UTC day, that the server already holds identical rows from this
    /// source, paging through the stored events in bounded chunks.
    /// </summary>
    private async Task<bool> ConfirmExistingJournalAsync(
        Guid sourceId,
        IReadOnlyList<MarketCloudEvent> events,
        CancellationToken token)
    {
        foreach (var partition in events.GroupBy(e =>
                     (e.ConId, e.Family, DateOnly.FromDateTime(e.Timestamp.UtcDateTime))))
        {
            // ToDictionary throws ArgumentException if two events in one partition share a
            // sequence.
            var rows = partition.ToDictionary(e => e.Sequence);

            // Sequence identifies a journal row only within its source. The range is widened to whole
            // Unix seconds with an exclusive upper bound and read in pages of 500 rows.
            var unixBounds = partition.Select(e => e.Timestamp.ToUnixTimeSeconds()).ToArray();
            // Example: timestamps 12:00:00.400 and 12:00:05.900 give from 12:00:00 and an
            // exclusive to of 12:00:06.
            var from = DateTimeOffset.FromUnixTimeSeconds(unixBounds.Min());
            var to = DateTimeOffset.FromUnixTimeSeconds(unixBounds.Max() + 1);
            // At most 100 pages are read per partition. If rows are still unconfirmed when the
            // loop ends, the check after it returns false.
            for (var offset = 0; offset < 50_000; offset += 500)
            {
                var page = $"{MarketEventsPath}?conId={partition.Key.ConId}&sourceId={sourceId:D}" +
                           $"&family={partition.Key.Family}" +
                           $"&from={Uri.EscapeDataString(from.ToString("O", CultureInfo.InvariantCulture))}" +
                           $"&to={Uri.EscapeDataString(to.ToString("O", CultureInfo.InvariantCulture))}" +
                           $"&offset={offset}";
                // A null body makes this a GET on the read lane, so verification paging does not
                // wait behind uploads on the write gate.
                var response = await SendAsync(page, null, token);
                foreach (var item in response.GetProperty("events").EnumerateArray())
                {
                    // A stored row from any other source fails the whole confirmation.
                    if (!Guid.TryParse(item.GetProperty("sourceId").GetString(), out var source) ||
                        source != sourceId)
                        return false;

                    var row = JsonNode.Parse(item.GetProperty("row").GetRawText())!.AsObject();
                    // The sequence is stored in the row as a string and parsed with the invariant
                    // culture.
                    var sequence = long.Parse(
                        row["sequence"]!.GetValue<string>(),
                        CultureInfo.InvariantCulture);
                    // Server rows whose sequence is not in this batch are skipped.
                    if (!rows.TryGetValue(sequence, out var local)) continue;

                    var localRow = JsonNode.Parse(local.Row)!.AsObject();
                    // A matching row needs equal provenance and equal
                    // MarketEventRowCodec.EventJson output from both parsed rows. Any difference
                    // fails confirmation.
                    if (row["provenance"]?.GetValue<string>() != localRow["provenance"]?.GetValue<string>() ||
                        MarketEventRowCodec.EventJson(row) !=
                        MarketEventRowCodec.EventJson(localRow))
                        return false;
                    // Removing confirmed rows leaves only the still-unconfirmed ones in the
                    // dictionary.
                    rows.Remove(sequence);
                }
                // Paging stops as soon as every row in the partition is confirmed.
                if (rows.Count == 0) break;
                // A missing or null nextOffset while rows remain means the server has nothing more
                // to return.
                if (!response.TryGetProperty("nextOffset", out var next) || next.ValueKind == JsonValueKind.Null)
                    return false;
                // The next offset must be exactly 500 ahead. Any other value means the pages
                // cannot be walked in step, so confirmation fails.
                if (next.GetInt32() != offset + 500) return false;
            }
            if (rows.Count > 0) return false;
        }
        // Reached only when every partition had all of its rows confirmed.
        return true;
    }
}
