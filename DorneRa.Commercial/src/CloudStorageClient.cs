/*
 * Wraps a shared MarketCloudClient to read a cloud storage inventory, preview and confirm removal
 * of a day, collect the removed stream sources that belong to this installation, and export either
 * a whole day or one entry as UTF-8 JSON lines into a caller-owned stream. A removal needs the
 * preview object returned by PreviewAsync, because RemoveAsync sends back that preview's day and
 * token. Both exports check line counts against the inventory's EventCount string and throw
 * InvalidDataException on any mismatch. The file also holds the API options, an exception that
 * maps HTTP failures to failure kinds, and the result records.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Commercial;

namespace DorneRa.Commercial;

public sealed class CloudStorageClient : ICloudStorageClient
{
    private readonly MarketCloudClient client;

    public CloudStorageClient(MarketCloudClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// The category and offset are always sent, while from and to are appended only when non-null;
    /// each text value is escaped, so a category "a b" is sent as "a%20b".
    /// </summary>
    public async Task<CloudStorageInventory> InspectAsync(
        string? from,
        string? to,
        string category,
        int offset,
        CancellationToken token)
    {
        string query =
            $"/api/v1/cloud-storage?category={Uri.EscapeDataString(category)}&offset={offset}" +
            (from is null ? "" : "&from=" + Uri.EscapeDataString(from)) +
            (to is null ? "" : "&to=" + Uri.EscapeDataString(to));
        var element = await client.SendAsync(query, null, token);
        // A JSON null result becomes an InvalidDataException instead of a null inventory.
        return JsonSerializer.Deserialize<CloudStorageInventory>(element, MarketCloudClient.Json)
            ?? throw new InvalidDataException("Inventaire cloud illisible.");
    }

    public async Task<CloudRemovalPreview> PreviewAsync(string day, CancellationToken token)
    {
        var element = await client.SendAsync(
            "/api/v1/cloud-storage",
            new { mode = "preview", day },
            token);
        return JsonSerializer.Deserialize<CloudRemovalPreview>(element, MarketCloudClient.Json)
            ?? throw new InvalidDataException("Aperçu cloud illisible.");
    }

    /// <summary>
    /// The preview must come from PreviewAsync, since its Day and Token are echoed back with
    /// confirm set to true; the response must contain a boolean "completed", or GetProperty throws.
    /// </summary>
    public async Task<bool> RemoveAsync(CloudRemovalPreview preview, CancellationToken token)
    {
        var element = await client.SendAsync(
            "/api/v1/cloud-storage",
            new { mode = "remove", day = preview.Day, token = preview.Token, confirm = true },
            token);
        return element.GetProperty("completed").GetBoolean();
    }


    public async Task<IReadOnlySet<Guid>> RemovedSourcesAsync(CancellationToken token)
    {
        string scope = await client.CacheScopeAsync(token);
        // The cache scope must be a GUID string; Guid.Parse throws FormatException before any
        // request is sent.
        Guid installationScope = Guid.Parse(scope);
        var element = await client.SendAsync(
            "/api/v1/cloud-storage?mode=policy",
            null,
            token);
        // Only sources with Origin "STREAM" whose InstallationId parses to this installation's
        // scope are kept; a kept SourceId that is not a GUID throws, and duplicate ids collapse in
        // the set.
        return (JsonSerializer.Deserialize<CloudStorageRemoval[]>(
                element.GetProperty("removals"),
                MarketCloudClient.Json)
            ?? throw new InvalidDataException("Politique cloud illisible."))
            .SelectMany(r => r.Sources)
            .Where(s =>
                s.Origin == "STREAM"
                && Guid.TryParse(s.InstallationId, out var owner)
                && owner == installationScope)
            .Select(s => Guid.Parse(s.SourceId))
            .ToHashSet();
    }

    public async Task ExportDayAsync(
        CloudStorageDay day,
        DateTimeOffset snapshot,
        Stream destination,
        CancellationToken token)
    {
        // EventCount is parsed with the invariant culture; zero or negative counts are rejected
        // before any download starts.
        long expected = long.Parse(day.EventCount, CultureInfo.InvariantCulture);
        if (expected <= 0)
        {
            throw new InvalidDataException("Aucune donnée à télécharger pour cette journée.");
        }

        string query =
            "/api/v1/cloud-storage?mode=download-day" +
            $"&day={Uri.EscapeDataString(day.Day)}" +
            $"&snapshotUtc={Uri.EscapeDataString(snapshot.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))}" +
            $"&expectedCount={day.EventCount}";
        await client.DownloadAsync(
            query,
            async input =>
            {
                using var reader = new StreamReader(input, Encoding.UTF8);
                // leaveOpen keeps the caller's destination usable after this writer is disposed.
                await using var writer = new StreamWriter(
                    destination,
                    new UTF8Encoding(false),
                    8192,
                    leaveOpen: true);
                // The first line is a header; its format, day and eventCount must match exactly,
                // and eventCount is compared as a string, so a numeric JSON value makes GetString
                // throw.
                string header = await reader.ReadLineAsync(token)
                    ?? throw new InvalidDataException("Téléchargement vide.");
                using (var document = JsonDocument.Parse(header))
                {
                    if (document.RootElement.GetProperty("format").GetString() != "dornera-market-day-export-v2"
                        || document.RootElement.GetProperty("day").GetString() != day.Day
                        || document.RootElement.GetProperty("eventCount").GetString() != day.EventCount)
                    {
                        throw new InvalidDataException("En-tête du téléchargement invalide.");
                    }
                }

                // Lines are written as they pass their checks, so when a later check fails the
                // destination already holds partial output.
                await writer.WriteLineAsync(header.AsMemory(), token);
                long count = 0;
                while (await reader.ReadLineAsync(token) is { } line)
                {
                    // Each line may have at most 8,388,608 characters, and count is incremented
                    // before it is compared, so with an expected count of 3 the fourth event line
                    // throws.
                    if (line.Length > 8 * 1024 * 1024 || ++count > expected)
                    {
                        throw new InvalidDataException("Téléchargement invalide.");
                    }
                    using (var document = JsonDocument.Parse(line))
                    {
                        // Only the presence of sourceId and conId is checked, not their values.
                        if (!document.RootElement.TryGetProperty("sourceId", out _)
                            || !document.RootElement.TryGetProperty("conId", out _))
                        {
                            throw new InvalidDataException("Événement incomplet.");
                        }
                    }

                    await writer.WriteLineAsync(line.AsMemory(), token);
                }

                // A short response is rejected as well: an expected count of 3 with only 2 lines
                // arrives here and throws.
                if (count != expected)
                {
                    throw new InvalidDataException(
                        "Journée incomplète. Actualiser l’inventaire et réessayer.");
                }

                await writer.FlushAsync(token);
            },
            token);
    }

    public async Task ExportAsync(
        CloudStorageEntry entry,
        DateTimeOffset snapshot,
        string category,
        Stream destination,
        CancellationToken token)
    {
        // The count is parsed with the current culture and must fall between 0 and 100,000,000;
        // zero is accepted here, unlike in ExportDayAsync.
        if (!long.TryParse(entry.EventCount, out long expectedEvents)
            || expectedEvents < 0
            || expectedEvents > 100_000_000)
        {
            throw new InvalidDataException(
                "Affiner la sélection avant de télécharger cet enregistrement trop volumineux.");
        }

        // The conId is inserted without escaping, and installationId is added only when it is
        // non-empty.
        string query =
            "/api/v1/cloud-storage?mode=export" +
            $"&day={Uri.EscapeDataString(entry.Day)}" +
            $"&origin={Uri.EscapeDataString(entry.Origin)}" +
            $"&conId={entry.ConId}" +
            $"&sourceId={Uri.EscapeDataString(entry.SourceId)}" +
            $"&snapshotUtc={Uri.EscapeDataString(snapshot.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))}" +
            $"&category={Uri.EscapeDataString(category)}" +
            (entry.InstallationId.Length == 0 ? "" : "&installationId=" + Uri.EscapeDataString(entry.InstallationId));
        await using var writer = new StreamWriter(destination, new UTF8Encoding(false), 8192, leaveOpen: true);
        // Here the client writes the header itself, and the snapshot is serialized as given rather
        // than converted to UTC.
        await writer.WriteLineAsync(JsonSerializer.Serialize(new
        {
            format = "dornera-market-export-v2",
            day = entry.Day,
            origin = entry.Origin,
            conId = entry.ConId,
            snapshotUtc = snapshot,
            sortCategory = category
        }).AsMemory(), token);
        // Pages are fetched by cursor: the first request has none, and each page supplies a
        // "lines" array of strings and a "nextCursor" that is null on the last page.
        string? cursor = null;
        long count = 0;
        do
        {
            var page = await client.SendAsync(
                query + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)),
                null,
                token);
            var lines = page.GetProperty("lines");
            foreach (JsonElement line in lines.EnumerateArray())
            {
                // The 100,000,000 cap counts lines across all pages, not per page.
                if (++count > 100_000_000)
                {
                    throw new InvalidDataException("Export trop volumineux.");
                }
                await writer.WriteLineAsync(
                    (line.GetString() ?? throw new InvalidDataException("Événement illisible.")).AsMemory(),
                    token);
            }
            var next = page.GetProperty("nextCursor");
            string? nextCursor = next.ValueKind == JsonValueKind.Null ? null : next.GetString();
            // Stops endless paging: a next cursor equal to the current one, longer than 1024
            // characters, or following an empty page is rejected.
            if (nextCursor is not null &&
                (nextCursor == cursor || nextCursor.Length > 1024 || lines.GetArrayLength() == 0))
            {
                throw new InvalidDataException("Pagination cloud invalide.");
            }
            cursor = nextCursor;
        } while (cursor is not null);
        // A total that differs from the inventory count means the data changed during paging;
        // lines already written stay in the destination.
        if (count != expectedEvents)
        {
            throw new InvalidDataException(
                "Les données cloud ont changé pendant le téléchargement. Actualiser l’inventaire.");
        }
        await writer.FlushAsync(token);
    }
}

public sealed record CommercialApiOptions
{
    public required Uri BaseUri { get; init; }

    public bool AllowInsecureLoopbackForDevelopment { get; init; }
}

/// <summary>
/// Maps a failed response to a failure kind. The pairing-required problem type takes precedence
/// over the status code, then come 429 as RateLimited, 400 as BadRequest and any status of 500 or
/// more as ServiceFailure, with everything else counted as RequestRejected. For example, 429 with
/// the pairing type gives NotPaired, while 503 without it gives ServiceFailure.
/// </summary>
public sealed class CommercialApiException : CommercialAccessException
{
    public CommercialApiException(
        HttpStatusCode statusCode,
        string message,
        string? correlationId = null,
        string? problemType = null)
        : base(
            problemType == "https://vendor.example/problems/pairing-required"
                ? CommercialFailureKind.NotPaired
                : statusCode == HttpStatusCode.TooManyRequests
                    ? CommercialFailureKind.RateLimited
                    : statusCode == HttpStatusCode.BadRequest
                        ? CommercialFailureKind.BadRequest
                        : (int)statusCode >= 500
                            ? CommercialFailureKind.ServiceFailure
                            : CommercialFailureKind.RequestRejected,
            message,
            correlationId)
    {
        StatusCode = statusCode;
        // The numeric status is kept alongside the enum value in StatusCode.
        HttpStatus = (int)statusCode;
        ProblemType = problemType;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Status defaults to "PENDING" when the response does not supply it.
/// </summary>
public sealed record RegistrationApiResult(
    Guid InstallationId,
    string InstallationToken,
    SignedEntitlement? Entitlement,
    DateTimeOffset ServerTimeUtc,
    string Status = "PENDING");

/// <summary>
/// Status defaults to "ACTIVE", and AccountContextKnown is false unless it is set explicitly.
/// </summary>
public sealed record EntitlementApiResult(
    SignedEntitlement? Entitlement,
    DateTimeOffset ServerTimeUtc,
    string Status = "ACTIVE",
    string? AccountEmail = null,
    bool AccountContextKnown = false);

public sealed record PairingApiResult(PairingStatus Status, SignedEntitlement? Entitlement);
