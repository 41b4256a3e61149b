// Stand-in for the vendor's market cloud: the zstd NDJSON market-event upload and its read-back,
// the session-bar restore, the recording catalogue and event reads, and the cloud-storage
// inventory, removal, policy and exports. Keeps the uploaded rows in memory and answers every read
// from them; it holds only STREAM recordings (those that clients upload), no collector data.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZstdSharp;

namespace HttpStandIn;

internal sealed class MarketCloud(TimeProvider time)
{
    /// <summary>The client's MarketCloudClient.MaxCompressedBatchBytes: a larger body answers 413.</summary>
    public const int MaxCompressedBatchBytes = 1_048_576;
    private const string StreamOrigin = "STREAM";
    private readonly Lock _gate = new();
    private readonly Dictionary<(Guid Source, long Sequence), Row> _rows = [];
    private readonly List<Coverage> _coverage = [];
    private readonly List<Removal> _removals = [];
    private readonly Dictionary<string, string> _previews = [];

    /// <summary>One uploaded row, kept byte for byte (<see cref="Raw"/>), with what the reads select on.</summary>
    private sealed record Row(Guid SourceId, string InstallationId, long Sequence, int ConId, string Family,
        DateTimeOffset Time, DateOnly Day, DateTimeOffset Received, string Raw, JsonElement Json, double Bytes);

    private sealed record Coverage(int ConId, string Stream, DateTimeOffset From, DateTimeOffset To, bool Empty,
        string? SourceId = null, string? Origin = null, string? Evidence = null, DateTimeOffset? VerifiedAt = null);

    private sealed record Header(int Version, Guid SourceId, string? BatchKey, Coverage[]? Coverage);

    private sealed record RemovalSource(string Origin, string SourceId, string InstallationId);

    private sealed record Removal(string Day, bool Completed, RemovalSource[] Sources);

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/v2/market-events", UploadAsync);
        api.MapGet("/v2/market-events", Events);
        api.MapGet("/v2/market-events/session-bars", SessionBars);
        api.MapGet("/v2/market-recordings", Recordings);
        api.MapGet("/v1/cloud-storage", Storage);
        api.MapPost("/v1/cloud-storage", ChangeStorageAsync);
    }

    /// <summary>Header line then one stored row a line, zstd-compressed or plain.</summary>
    private async Task<IResult> UploadAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var body = buffer.ToArray();
        if (body.Length > MaxCompressedBatchBytes)
            return Api.Problem(413, "Batch too large", $"A market batch holds at most {MaxCompressedBatchBytes} compressed bytes; send a smaller one.");
        byte[] ndjson;
        try { ndjson = body is [0x28, 0xB5, 0x2F, 0xFD, ..] ? Decompress(body) : body; }
        catch (Exception exception) when (exception is ZstdException or IOException)
        { return Api.BadRequest("The zstd body could not be decompressed."); }
        var lines = Encoding.UTF8.GetString(ndjson).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Header? header = null;
        try { header = lines.Length == 0 ? null : JsonSerializer.Deserialize<Header>(lines[0], Api.Json); }
        catch (JsonException) { }
        if (header is not { Version: 2 } || header.SourceId == Guid.Empty || string.IsNullOrWhiteSpace(header.BatchKey))
            return Api.BadRequest("The first line must be {\"version\":2,\"sourceId\",\"batchKey\",\"coverage\":[...]}.");

        var installation = Api.Installation(request.HttpContext);
        var now = time.GetUtcNow();
        // Each row's share of the compressed body, for the inventory's size estimate.
        var ratio = (double)body.Length / Math.Max(1, ndjson.Length);
        var rows = new List<Row>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (ParseRow(header.SourceId, installation, lines[i], now, ratio) is not { } row)
                return Api.BadRequest($"Line {i + 1} is not a market row with sequence, conId, family and rest.");
            rows.Add(row);
        }
        lock (_gate)
        {
            // All or nothing: a sequence already held with other bytes refuses the whole batch.
            var batch = new Dictionary<(Guid, long), Row>();
            foreach (var row in rows)
            {
                var key = (row.SourceId, row.Sequence);
                if ((_rows.GetValueOrDefault(key) ?? batch.GetValueOrDefault(key)) is { } held && held.Raw != row.Raw)
                    return Api.Problem(409, "Market row conflict",
                        $"Source {row.SourceId} already holds a different row at sequence {row.Sequence}.");
                batch[key] = row;
            }
            int accepted = 0, duplicates = 0, discarded = 0;
            foreach (var (key, row) in batch)
            {
                if (_rows.ContainsKey(key)) duplicates++;
                // A removed source-day stays removed: its rows sent again are not taken back.
                else if (_removals.Any(r => r.Day == DayText(row.Day) && r.Sources.Any(s => s.SourceId == row.SourceId.ToString("D"))))
                    discarded++;
                else
                {
                    _rows.Add(key, row);
                    accepted++;
                }
            }
            foreach (var item in header.Coverage ?? [])
            {
                var stored = item with { SourceId = header.SourceId.ToString("D"), Origin = StreamOrigin };
                if (!_coverage.Contains(stored)) _coverage.Add(stored);
            }
            return Api.Ok(new { batchKey = header.BatchKey, accepted, duplicates, discarded });
        }
    }

    private static byte[] Decompress(byte[] body)
    {
        using var input = new DecompressionStream(new MemoryStream(body));
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static Row? ParseRow(Guid source, string installation, string line, DateTimeOffset now, double ratio)
    {
        try
        {
            if (JsonNode.Parse(line) is not JsonObject row
                || row["sequence"] is not JsonValue sequenceText || !sequenceText.TryGetValue<string>(out var text)
                || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) || sequence < 1
                || row["conId"] is not JsonValue conIdValue || !conIdValue.TryGetValue<int>(out var conId) || conId < 1
                || row["family"] is not JsonValue familyValue || !familyValue.TryGetValue<string>(out var family) || family.Length == 0
                || row["rest"] is not JsonValue restValue || !restValue.TryGetValue<string>(out var rest))
                return null;
            var marketTime = Earliest(JsonNode.Parse(rest), Earliest(row, null)) ?? now;
            return new Row(source, installation, sequence, conId, family, marketTime, DateOnly.FromDateTime(marketTime.UtcDateTime),
                now, line, JsonSerializer.Deserialize<JsonElement>(line), Encoding.UTF8.GetByteCount(line) * ratio);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A row's market time: the earliest date-time in its cells or its rest JSON. The event's own
    /// timestamp (quote, bar, trade...) is its market time, and availability and reception times
    /// come after it. Rows that carry none count at their reception.
    /// </summary>
    private static DateTimeOffset? Earliest(JsonNode? node, DateTimeOffset? best)
    {
        switch (node)
        {
            case JsonObject item:
                foreach (var property in item) best = Earliest(property.Value, best);
                break;
            case JsonArray items:
                foreach (var element in items) best = Earliest(element, best);
                break;
            case JsonValue value when value.TryGetValue<string>(out var text) && text.Length >= 19 && text[4] == '-' && text[10] == 'T'
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var found)
                && found.Year >= 1900 && (best is null || found < best):
                best = found;
                break;
        }
        return best;
    }

    /// <summary>Rows of one source, contract and family in [from, to), 500 a page (the journal confirmation).</summary>
    private IResult Events(int conId, Guid sourceId, string family, DateTimeOffset from, DateTimeOffset to, int? offset)
    {
        lock (_gate)
        {
            var matching = _rows.Values
                .Where(r => r.ConId == conId && r.SourceId == sourceId && r.Family == family && r.Time >= from && r.Time < to)
                .OrderBy(r => r.Sequence).ToList();
            var start = offset ?? 0;
            return Api.Ok(new
            {
                events = matching.Skip(start).Take(500).Select(Event),
                nextOffset = start + 500 < matching.Count ? start + 500 : (int?)null,
            });
        }
    }

    /// <summary>Every row of one contract in [from, to) with the coverage uploaded for it, 2000 a page.</summary>
    private IResult SessionBars(int conId, DateTimeOffset from, DateTimeOffset to, string? cursor)
    {
        if (Offset(cursor) is not { } start) return Api.BadRequest("Invalid cursor.");
        lock (_gate)
        {
            var matching = _rows.Values.Where(r => r.ConId == conId && r.Time >= from && r.Time < to)
                .OrderBy(r => r.Time).ThenBy(r => r.SourceId).ThenBy(r => r.Sequence).ToList();
            var page = matching.Skip(start).Take(2000).ToList();
            return Api.Ok(new
            {
                coverage = _coverage.Where(c => c.ConId == conId && c.From < to && c.To > from).ToArray(),
                events = page.Select(Event),
                nextCursor = start + page.Count < matching.Count ? Text(start + page.Count) : null,
            });
        }
    }

    private IResult Recordings(string? mode, DateOnly? from, DateOnly? to, int? offset, string? origin, DateOnly? date,
        int? conId, Guid? sourceId, DateTimeOffset? snapshotUtc, long? lastSequence, int? limit, string? installationId)
    {
        var start = offset ?? 0;
        lock (_gate)
        {
            if (mode == "catalog" && from is not null && to is not null)
            {
                // One recording per UTC day, contract, source and installation.
                var recordings = _rows.Values.Where(r => r.Day >= from && r.Day <= to)
                    .GroupBy(r => (r.Day, r.ConId, r.SourceId, r.InstallationId))
                    .OrderBy(g => g.Key.Day).ThenBy(g => g.Key.ConId).ThenBy(g => g.Key.SourceId).ToList();
                var now = time.GetUtcNow();
                return Api.Ok(new
                {
                    recordings = recordings.Skip(start).Take(100).Select(g => new
                    {
                        origin = StreamOrigin, date = g.Key.Day, conId = g.Key.ConId, sourceId = g.Key.SourceId,
                        installationId = g.Key.InstallationId, eventCount = Text(g.Count()),
                        lastSequence = Text(g.Max(r => r.Sequence)), snapshotUtc = now, revision = (string?)null,
                    }),
                    nextOffset = start + 100 < recordings.Count ? start + 100 : (int?)null,
                });
            }
            if (mode == "events" && origin is not null && date is not null && conId is not null && sourceId is not null
                && snapshotUtc is not null && lastSequence is not null)
            {
                if (origin != StreamOrigin)
                    return Api.Problem(404, "No such recording", "Only STREAM recordings uploaded by clients are held here.");
                // The recording as it stood at its catalogue snapshot.
                var matching = _rows.Values.Where(r => r.Day == date && r.ConId == conId && r.SourceId == sourceId
                        && r.Sequence <= lastSequence && r.Received <= snapshotUtc
                        && (installationId is null || r.InstallationId == installationId))
                    .OrderBy(r => r.Sequence).ToList();
                var page = matching.Skip(start).Take(Math.Clamp(limit ?? 500, 1, 5000)).ToList();
                return Api.Ok(new
                {
                    events = page.Select(Event),
                    nextOffset = start + page.Count < matching.Count ? start + page.Count : (int?)null,
                    nextCursor = (string?)null,
                });
            }
        }
        return Api.BadRequest("Use mode=catalog&from&to&offset, or mode=events&origin&date&conId&sourceId&snapshotUtc&lastSequence&offset[&limit][&installationId].");
    }

    private IResult Storage(string? mode, string? category, int? offset, DateOnly? from, DateOnly? to, DateOnly? day,
        DateTimeOffset? snapshotUtc, long? expectedCount, string? origin, int? conId, Guid? sourceId, string? installationId, string? cursor)
    {
        lock (_gate)
        {
            switch (mode)
            {
                case null when category is not null:
                    return Inventory(category, offset ?? 0, from, to);
                case "policy":
                    return Api.Ok(new { removals = _removals });
                case "download-day" when day is not null && snapshotUtc is not null:
                    return DownloadDay(day.Value, snapshotUtc.Value, expectedCount);
                case "export" when day is not null && origin is not null && conId is not null && sourceId is not null
                    && snapshotUtc is not null && category is not null && Offset(cursor) is { } start:
                    var lines = _rows.Values.Where(r => r.Day == day && origin == StreamOrigin && r.ConId == conId
                            && r.SourceId == sourceId && r.Received <= snapshotUtc && InCategory(r, category)
                            && (string.IsNullOrEmpty(installationId) || r.InstallationId == installationId))
                        .OrderBy(r => r.Sequence).ToList();
                    var page = lines.Skip(start).Take(1000).ToList();
                    return Api.Ok(new
                    {
                        lines = page.Select(Line),
                        nextCursor = start + page.Count < lines.Count ? Text(start + page.Count) : null,
                    });
                default:
                    return Api.BadRequest("Use ?category&offset[&from&to], ?mode=policy, ?mode=download-day&day&snapshotUtc&expectedCount or ?mode=export&day&origin&conId&sourceId&snapshotUtc&category[&installationId][&cursor].");
            }
        }
    }

    /// <summary>Entries follow the category; total, categories and days count every row in [from, to].</summary>
    private IResult Inventory(string category, int offset, DateOnly? from, DateOnly? to)
    {
        var inRange = _rows.Values.Where(r => (from is null || r.Day >= from) && (to is null || r.Day <= to)).ToList();
        var entries = inRange.Where(r => InCategory(r, category))
            .GroupBy(r => (r.Day, r.ConId, r.SourceId, r.InstallationId))
            .OrderBy(g => g.Key.Day).ThenBy(g => g.Key.ConId).ThenBy(g => g.Key.SourceId).ToList();
        return Api.Ok(new
        {
            snapshotUtc = time.GetUtcNow(),
            total = new { eventCount = Text(inRange.Count), estimatedCompressedBytes = Bytes(inRange) },
            categories = inRange.GroupBy(r => r.Family).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new { category = g.Key, eventCount = Text(g.Count()), estimatedCompressedBytes = Bytes(g) }),
            entries = entries.Skip(offset).Take(100).Select(g => new
            {
                day = DayText(g.Key.Day), origin = StreamOrigin, conId = g.Key.ConId, sourceId = g.Key.SourceId,
                eventCount = Text(g.Count()), installationId = g.Key.InstallationId,
            }),
            nextOffset = offset + 100 < entries.Count ? offset + 100 : (int?)null,
            removals = _removals,
            estimatedCompressedBytes = Bytes(inRange),
            days = inRange.GroupBy(r => r.Day).OrderBy(g => g.Key)
                .Select(g => new { day = DayText(g.Key), eventCount = Text(g.Count()), estimatedCompressedBytes = Bytes(g) }),
        });
    }

    /// <summary>The whole UTC day as NDJSON: a header line, then one event a line.</summary>
    private IResult DownloadDay(DateOnly day, DateTimeOffset snapshot, long? expectedCount)
    {
        var rows = _rows.Values.Where(r => r.Day == day && r.Received <= snapshot)
            .OrderBy(r => r.ConId).ThenBy(r => r.SourceId).ThenBy(r => r.Sequence).ToList();
        if (expectedCount is { } expected && expected != rows.Count)
            return Api.Problem(409, "Day changed", $"The day holds {rows.Count} events at this snapshot, not {expected}; refresh the inventory.");
        var text = new StringBuilder(JsonSerializer.Serialize(new
        {
            format = "dornera-market-day-export-v2", day = DayText(day), eventCount = Text(rows.Count), snapshotUtc = snapshot,
        }, Api.Json)).Append('\n');
        foreach (var row in rows) text.Append(Line(row)).Append('\n');
        return Results.Text(text.ToString(), "application/x-ndjson", Encoding.UTF8);
    }

    /// <summary>Preview of a day's removal, then the removal that the preview's token confirms.</summary>
    private async Task<IResult> ChangeStorageAsync(HttpRequest request)
    {
        var body = await Api.ReadJsonAsync(request);
        var mode = Api.Text(body, "mode");
        if (Api.Text(body, "day") is not { } day
            || !DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return Api.BadRequest("Send {\"mode\":\"preview\",\"day\":\"yyyy-MM-dd\"} or {\"mode\":\"remove\",\"day\",\"token\",\"confirm\":true}.");
        lock (_gate)
        {
            var held = _rows.Values.Where(r => r.Day == date).ToList();
            if (mode == "preview")
            {
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _previews[token] = day;
                return Api.Ok(new { day, eventCount = Text(held.Count), token, alreadyRemoved = held.Count == 0 && _removals.Any(r => r.Day == day) });
            }
            if (mode != "remove" || body!.Value.TryGetProperty("confirm", out var confirm) is false || confirm.ValueKind != JsonValueKind.True)
                return Api.BadRequest("A removal needs mode \"remove\" and \"confirm\":true.");
            if (Api.Text(body, "token") is not { } previewToken || !_previews.Remove(previewToken, out var previewed) || previewed != day)
                return Api.Problem(409, "Preview required", "Preview this day again before removing it.");
            foreach (var row in held) _rows.Remove((row.SourceId, row.Sequence));
            var sources = held.Select(r => new RemovalSource(StreamOrigin, r.SourceId.ToString("D"), r.InstallationId)).Distinct().ToArray();
            var previous = _removals.FirstOrDefault(r => r.Day == day);
            if (previous is not null) _removals.Remove(previous);
            _removals.Add(new Removal(day, true, [.. (previous?.Sources ?? []).Union(sources)]));
            _coverage.RemoveAll(c => DateOnly.FromDateTime(c.From.UtcDateTime) == date && sources.Any(s => s.SourceId == c.SourceId));
            return Api.Ok(new { completed = true, day, removedEvents = Text(held.Count) });
        }
    }

    private static object Event(Row row) => new { sourceId = row.SourceId, row = row.Json };

    /// <summary>An export line: the event's identity and its row exactly as uploaded.</summary>
    private static string Line(Row row) =>
        $"{{\"sourceId\":\"{row.SourceId:D}\",\"conId\":{Text(row.ConId)},\"origin\":\"{StreamOrigin}\",\"installationId\":{JsonSerializer.Serialize(row.InstallationId)},\"family\":{JsonSerializer.Serialize(row.Family)},\"row\":{row.Raw}}}";

    /// <summary>"all", "*" or empty take every row; otherwise a family (or the STREAM origin).</summary>
    private static bool InCategory(Row row, string category) =>
        category is "" or "all" or "*" || string.Equals(category, row.Family, StringComparison.OrdinalIgnoreCase)
        || string.Equals(category, StreamOrigin, StringComparison.OrdinalIgnoreCase);

    private static int? Offset(string? cursor) =>
        cursor is null ? 0 : int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string DayText(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Bytes(IEnumerable<Row> rows) => Text((long)Math.Ceiling(rows.Sum(r => r.Bytes)));
}
