// Stand-in for the vendor's account cloud documents: the settings documents behind
// ICloudSettingsClient (one per CloudSettingsResource), the strategy profiles, the workspace
// presets and the trade journal upload. Keeps what clients send in memory, for the one account
// served here, under the revision / If-Match rules that the project's clients follow.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace HttpStandIn;

internal sealed partial class CloudDocuments(TimeProvider time)
{
    private readonly Lock _gate = new();
    private readonly string _accountId = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, Versioned> _settings = [];
    private readonly Dictionary<string, JsonElement> _trades = [];

    private sealed record Versioned(long Revision, JsonElement Document, DateTimeOffset? UpdatedAtUtc);

    private sealed record Entry(string Name, long Revision, DateTimeOffset UpdatedAt, JsonElement? Body);

    public void Map(RouteGroupBuilder api)
    {
        api.MapGet("/v1/settings/{resource}", GetSetting);
        api.MapPut("/v1/settings/{resource}", PutSettingAsync);
        MapEntries(api, "strategy-profiles", "profiles", "profile",
            id => Guid.TryParse(id, out var guid) ? guid.ToString("D") : null);
        MapEntries(api, "workspace-presets", "presets", "preset", id => PresetId().IsMatch(id) ? id : null);
        api.MapPost("/v1/trades", PostTradesAsync);
    }

    /// <summary>
    /// The document at revision 0, before any write. The account documents carry the account id,
    /// which only the server knows; the generic settings document starts absent (JSON null).
    /// </summary>
    private JsonElement? Initial(string resource) => resource switch
    {
        "settings" => JsonSerializer.SerializeToElement<object?>(null),
        "connection-catalog" => JsonSerializer.SerializeToElement(
            new { schemaVersion = 1, accountId = _accountId, profiles = Array.Empty<object>() }),
        "connection-selection" => JsonSerializer.SerializeToElement(
            new { schemaVersion = 1, accountId = _accountId, @default = (object?)null, installations = new Dictionary<string, object>() }),
        "session-desk" => JsonSerializer.SerializeToElement(
            new { schemaVersion = 1, accountId = _accountId, executor = (object?)null, plan = (object?)null }),
        _ => null,
    };

    private Versioned? Current(string resource) =>
        _settings.TryGetValue(resource, out var stored) ? stored
        : Initial(resource) is { } initial ? new Versioned(0, initial, null) : null;

    private IResult GetSetting(string resource, HttpContext http)
    {
        lock (_gate)
            return Current(resource) is { } current ? Snapshot(http, current) : UnknownResource(resource);
    }

    private async Task<IResult> PutSettingAsync(string resource, HttpContext http)
    {
        var body = await Api.ReadJsonAsync(http.Request);
        if (Api.Integer(body, "schemaVersion") != 1
            || !body!.Value.TryGetProperty("document", out var document) || document.ValueKind != JsonValueKind.Object)
            return Api.BadRequest("Send {\"schemaVersion\":1,\"document\":{...}}.");
        lock (_gate)
        {
            if (Current(resource) is not { } current) return UnknownResource(resource);
            if (Precondition(http, current.Revision) is { } refused) return refused;
            var next = new Versioned(current.Revision + 1, document.Clone(), time.GetUtcNow());
            _settings[resource] = next;
            return Snapshot(http, next);
        }
    }

    private IResult Snapshot(HttpContext http, Versioned value)
    {
        var etag = ETag(value.Revision);
        http.Response.Headers.ETag = etag;
        return Api.Ok(new
        {
            schemaVersion = 1,
            revision = value.Revision,
            document = value.Document,
            updatedAtUtc = value.UpdatedAtUtc,
            serverTimeUtc = time.GetUtcNow(),
            eTag = etag,
        });
    }

    private static IResult UnknownResource(string resource) => Api.Problem(404, "Unknown settings resource",
        $"'{resource}' is none of settings, connection-catalog, connection-selection, session-desk.");

    /// <summary>Strategy profiles and workspace presets: one list, PUT and DELETE guarded by If-Match.</summary>
    private void MapEntries(RouteGroupBuilder api, string route, string listName, string bodyName, Func<string, string?> identity)
    {
        var entries = new Dictionary<string, Entry>();
        Dictionary<string, object?> View(string id, Entry entry) => new()
        {
            ["id"] = id,
            ["name"] = entry.Name,
            ["revision"] = entry.Revision,
            ["updatedAt"] = entry.UpdatedAt,
            ["deleted"] = entry.Body is null,
            [bodyName] = entry.Body,
        };

        api.MapGet($"/v1/{route}", () =>
        {
            lock (_gate)
                return Api.Ok(new Dictionary<string, object?>
                {
                    ["schemaVersion"] = 1,
                    [listName] = entries.Select(pair => View(pair.Key, pair.Value)).ToArray(),
                    ["serverTime"] = time.GetUtcNow(),
                });
        });
        api.MapPut($"/v1/{route}/{{id}}", async (string id, HttpContext http) =>
        {
            if (identity(id) is not { } key) return Api.BadRequest($"'{id}' is not a valid identity.");
            var body = await Api.ReadJsonAsync(http.Request);
            if (Api.Integer(body, "schemaVersion") != 1 || string.IsNullOrWhiteSpace(Api.Text(body, "name"))
                || !body!.Value.TryGetProperty(bodyName, out var document) || document.ValueKind != JsonValueKind.Object)
                return Api.BadRequest($"Send {{\"schemaVersion\":1,\"name\":\"...\",\"{bodyName}\":{{...}}}}.");
            lock (_gate)
            {
                var current = entries.GetValueOrDefault(key);
                if (Precondition(http, current?.Revision ?? 0) is { } refused) return refused;
                var next = new Entry(Api.Text(body, "name")!, (current?.Revision ?? 0) + 1, time.GetUtcNow(), document.Clone());
                entries[key] = next;
                return Api.Ok(View(key, next));
            }
        });
        api.MapDelete($"/v1/{route}/{{id}}", (string id, HttpContext http) =>
        {
            if (identity(id) is not { } key) return Api.BadRequest($"'{id}' is not a valid identity.");
            lock (_gate)
            {
                if (!entries.TryGetValue(key, out var current)) return Api.Problem(404, "Not found", $"No entry '{key}'.");
                if (Precondition(http, current.Revision) is { } refused) return refused;
                // A deletion keeps a tombstone (no body) at the next revision, so other computers see it.
                var next = current with { Revision = current.Revision + 1, UpdatedAt = time.GetUtcNow(), Body = null };
                entries[key] = next;
                return Api.Ok(View(key, next));
            }
        });
    }

    /// <summary>
    /// If-Match must carry the quoted current revision, <c>"0"</c> before the first write. A stale
    /// one is refused with 409 and the current revision, as the clients expect.
    /// </summary>
    private static IResult? Precondition(HttpContext http, long current)
    {
        var header = http.Request.Headers.IfMatch.ToString();
        if (header.Length == 0) return Api.Problem(428, "If-Match required", "Send If-Match with the quoted revision last read.");
        if (!QuotedRevision().IsMatch(header) || !long.TryParse(header.AsSpan(1, header.Length - 2), out var expected))
            return Api.BadRequest("If-Match must be a quoted revision such as \"3\".");
        return expected == current ? null : Api.Problem(409, "Revision conflict",
            $"The stored revision is {current}; read it again and merge.",
            new Dictionary<string, object?> { ["currentRevision"] = current, ["eTag"] = ETag(current) });
    }

    private static string ETag(long revision) => $"\"{revision}\"";

    /// <summary>Trade journal batches: each real execution or commission is kept once per installation.</summary>
    private async Task<IResult> PostTradesAsync(HttpRequest request)
    {
        var body = await Api.ReadJsonAsync(request);
        if (Api.Integer(body, "schema") != 1 || !body!.Value.TryGetProperty("batch", out var batch) || batch.ValueKind != JsonValueKind.Array)
            return Api.BadRequest("Send {\"schema\":1,\"batch\":[...]}.");
        var items = batch.EnumerateArray().ToArray();
        var ids = new List<string>();
        foreach (var item in items)
        {
            if (Api.Text(item, "eventId") is not { Length: > 0 } id || Api.Text(item, "kind") is not ("execution" or "commission"))
                return Api.BadRequest($"Trade event {ids.Count + 1} needs an eventId and a kind of execution or commission.");
            ids.Add(id);
        }
        var installation = Api.Installation(request.HttpContext);
        lock (_gate)
            for (var i = 0; i < items.Length; i++)
                _trades.TryAdd(installation + "/" + ids[i], items[i].Clone());
        return Api.Ok(new { schemaVersion = 1, acceptedEventIds = ids });
    }

    [GeneratedRegex("^[A-Za-z0-9._:-]{1,64}$")]
    private static partial Regex PresetId();

    [GeneratedRegex("^\"[0-9]{1,18}\"$")]
    private static partial Regex QuotedRevision();
}
