/*
 * Flattens replay events into JSON rows whose typed columns come from an embedded catalog, and
 * rebuilds events from those rows. ToRow serializes the event, drops nulls, and moves each catalog
 * path whose value passes its column's type check into that column; whatever is left goes into the
 * rest string. FromRow parses rest, writes column values back at every path still absent,
 * deserializes, and checks the family. ToWire and FromWire do the per-type checks for each
 * direction, and Find walks dotted paths. The catalog is read once into a static field and must
 * match SchemaVersion.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DorneRa.Domain;

namespace DorneRa.Application.MarketEvents;

/// Converts market replay events to flat rows and back. The embedded catalog lists the columns and the event paths they take; everything else stays in the rest JSON.
public static partial class MarketEventRowCodec
{
    public const int SchemaVersion = 2;
    /// <summary>
    /// Seven fractional digits and a literal Z. ToWire writes times with this format and FromWire
    /// parses them back with it exactly.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
    public static IReadOnlyList<string> Provenances => Catalog.Provenances;
    public static readonly JsonSerializerOptions WireOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Any failure in LoadCatalog surfaces as a TypeInitializationException on first use of the
    /// class.
    /// </summary>
    private static readonly CatalogFile Catalog = LoadCatalog();

    /// <summary>
    /// This must stay below Catalog, because static initializers run in textual order. The "rest"
    /// catalog entry is left out, since that cell is filled by hand.
    /// </summary>
    public static IReadOnlyList<Column> Columns { get; } = [.. Catalog.Columns.Where(c => c.Type is not "rest").Select(c => new Column(c.Name, c.Type, c.Paths ?? []))];
    public sealed record Column(string Name, string Type, string[] Paths);
    /// <summary>
    /// No exponent, no leading zeros, at most 20 integer and 18 fraction digits. "12.5" matches,
    /// while "012" and "1e3" do not.
    /// </summary>
    [GeneratedRegex(@"^-?(0|[1-9][0-9]{0,19})(\.[0-9]{1,18})?$", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalText();
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{7}Z$", RegexOptions.CultureInvariant)]
    private static partial Regex WireTime();

    /// <summary>
    /// Catalog keys are the enum's integer as invariant text, so a kind with value 3 is looked up
    /// as "3". Kinds the catalog does not list throw.
    /// </summary>
    public static string Family(ReplayEventKind kind) =>
        Catalog.Families.TryGetValue(((int)kind).ToString(CultureInfo.InvariantCulture), out var family) ? family : throw new InvalidDataException("Not a market event family: " + kind);

    public static bool IsMarketFamily(ReplayEventKind kind) => Catalog.Families.ContainsKey(((int)kind).ToString(CultureInfo.InvariantCulture));

    /// External qualification for qualified trades, live for events that carry ingress, historical otherwise.
    public static string Provenance(ReplayEvent item) => item.Trade?.QualifiedObservationId is not null ? "EXTERNAL_QUALIFICATION" : item.Ingress is null ? "IB_HISTORICAL" : "IB_LIVE";

    /// <summary>
    /// Uses the first timestamp present, in this order: quote, bar, trade, depth, historical bar,
    /// daily bar. It falls back to AvailableAtUtc.
    /// </summary>
    public static DateTimeOffset MarketTime(ReplayEvent item) =>
        (item.Quote?.TimestampUtc ?? item.Bar?.TimestampUtc ?? item.Trade?.TimestampUtc ?? item.Depth?.TimestampUtc ?? item.HistoricalBar?.TimestampUtc ?? item.DailyBar?.TimestampUtc ?? item.AvailableAtUtc).ToUniversalTime();

    public static ReplayEvent FromLine(string line) => FromRow(JsonNode.Parse(line) as JsonObject ?? throw new InvalidDataException("Market row is not an object."));

    public static string EventJson(JsonObject row) => JsonSerializer.Serialize(FromRow(row));

    public static JsonObject ToRow(ReplayEvent item, long sequence, int conId, string provenance)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sequence);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(conId);
        if (!Provenances.Contains(provenance, StringComparer.Ordinal)) throw new ArgumentException("Unknown market provenance: " + provenance, nameof(provenance));
        var family = Family(item.Kind);
        var wire = JsonSerializer.SerializeToUtf8Bytes(item);
        var structured = JsonNode.Parse(wire)!.AsObject();
        DropNulls(structured);
        // Sequence is stored as a decimal string, and FromRow reads it back with the uint64 rule.
        var row = new JsonObject { ["sequence"] = sequence.ToString(CultureInfo.InvariantCulture), ["conId"] = conId, ["family"] = family, ["provenance"] = provenance };
        // Sequence is dropped from rest only when its JSON text equals the row sequence. Otherwise
        // it stays, and FromRow keeps it because it only fills a missing Sequence.
        if (structured["Sequence"] is JsonValue sequenceValue && sequenceValue.ToJsonString() == sequence.ToString(CultureInfo.InvariantCulture)) structured.Remove("Sequence");
        // When a column has several paths, the first passing value fills the cell. A later path is
        // moved out only if its value is equal; a differing value stays in rest so the event still
        // round-trips.
        foreach (var column in Columns)
            foreach (var path in column.Paths)
                if (Find(structured, path) is { } found && ToWire(column.Type, found.Value) is { } value)
                {
                    if (row[column.Name] is { } existing)
                    {
                        if (!JsonNode.DeepEquals(existing, value)) continue;
                    }
                    else row[column.Name] = value;
                    // Only the leaf is removed, so parent objects stay in rest, possibly empty,
                    // and FromRow can find them again.
                    found.Parent.Remove(found.Name);
                }
        row["rest"] = structured.ToJsonString(WireOptions);
        return row;
    }

    public static ReplayEvent FromRow(JsonObject row)
    {
        if (row["rest"] is not JsonValue { } value || value.GetValueKind() is not JsonValueKind.String) throw new InvalidDataException("Market row has no rest.");
        if (JsonNode.Parse(value.GetValue<string>()) is not JsonObject wire) throw new InvalidDataException("Market row rest is not an object.");
        // Sequence is restored before the columns are, so a Sequence kept in rest wins.
        if (wire["Sequence"] is null) wire["Sequence"] = FromWire("uint64", row["sequence"] ?? throw new InvalidDataException("Market row has no sequence."));
        foreach (var column in Columns)
            if (row[column.Name] is { } cell)
                foreach (var path in column.Paths)
                {
                    var index = path.LastIndexOf('.');
                    // If an intermediate object on the path is absent, the path is skipped and
                    // nothing is created.
                    var parent = index < 0 ? wire : Find(wire, path[..index]) is { } found ? found.Value as JsonObject : null;
                    var name = index < 0 ? path : path[(index + 1)..];
                    // Only missing names are filled, so values ToRow left in rest take precedence
                    // over the cell.
                    if (parent is not null && !parent.ContainsKey(name)) parent[name] = FromWire(column.Type, cell);
                }
        if (JsonSerializer.Deserialize<ReplayEvent>(wire) is not { } item) throw new InvalidDataException("Market row is empty.");
        // Catches a row whose family cell disagrees with the kind that was deserialized.
        if (Family(item.Kind) != row["family"]?.GetValue<string>()) throw new InvalidDataException("Market row family does not match its event.");
        return item;
    }

    /// <summary>
    /// Returns null when a value is not a scalar or not in canonical form. Null leaves the value in
    /// rest. 64-bit and decimal values come back as text, while smaller integers come back as
    /// numbers.
    /// </summary>
    private static JsonNode? ToWire(string type, JsonNode node)
    {
        if (node is not JsonValue value) return null;
        var kind = value.GetValueKind();
        var raw = value.ToJsonString();
        return type switch
        {
            "uint64" => kind is JsonValueKind.Number && ulong.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var unsigned) && unsigned <= long.MaxValue && unsigned.ToString(CultureInfo.InvariantCulture) == raw ? raw : null,
            "int64" => kind is JsonValueKind.Number && long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed) && signed.ToString(CultureInfo.InvariantCulture) == raw ? raw : null,
            "uint32" => Integer(raw, kind, 0, uint.MaxValue), "int32" => Integer(raw, kind, int.MinValue, int.MaxValue), "uint8" => Integer(raw, kind, 0, byte.MaxValue), "int8" => Integer(raw, kind, sbyte.MinValue, sbyte.MaxValue),
            "bool" => kind is JsonValueKind.True or JsonValueKind.False ? kind is JsonValueKind.True : null,
            "string" or "lowstring" => kind is JsonValueKind.String ? value.GetValue<string>() : null,
            "decimal" => kind is JsonValueKind.Number && DecimalText().IsMatch(raw) && decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number.ToString(CultureInfo.InvariantCulture) == raw ? raw : null,
            "time" => kind is not JsonValueKind.String ? null : value.GetValue<string>() is var time && DateTimeOffset.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.Offset == TimeSpan.Zero && parsed.UtcDateTime >= FirstTime && parsed.UtcDateTime < LastTime && JsonSerializer.SerializeToElement(parsed).GetString() == time ? parsed.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture) : null,
            _ => throw new InvalidDataException("Unknown market column type: " + type),
        };
    }
    /// <summary>
    /// Reverses ToWire. 64-bit and decimal text becomes a JSON number again, and other types are
    /// cloned as stored.
    /// </summary>
    private static JsonNode FromWire(string type, JsonNode wire)
    {
        switch (type)
        {
            case "uint64" or "int64" or "decimal":
                var text = wire.GetValue<string>();
                // For uint64, a negative value is rejected, and the range is still limited to
                // long.
                if (!(type == "decimal" ? DecimalText().IsMatch(text) : long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer) && integer.ToString(CultureInfo.InvariantCulture) == text && (type == "int64" || integer >= 0))) throw new InvalidDataException("Market row " + type + " value is malformed: " + text);
                return JsonNode.Parse(text)!;
            case "time":
                var time = wire.GetValue<string>();
                if (!WireTime().IsMatch(time) || !DateTime.TryParseExact(time, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)) throw new InvalidDataException("Market row time is malformed: " + time);
                // Serializing through DateTimeOffset yields the form ToWire compared against, so
                // times round-trip.
                return JsonSerializer.SerializeToNode(new DateTimeOffset(parsed, TimeSpan.Zero))!;
            default: return wire.DeepClone()!;
        }
    }
    /// <summary>
    /// Checks the range and canonical text. "007" and "1.0" both give null.
    /// </summary>
    private static JsonNode? Integer(string raw, JsonValueKind kind, long min, long max) => kind is not JsonValueKind.Number || !long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value < min || value > max || value.ToString(CultureInfo.InvariantCulture) != raw ? null : JsonValue.Create(value);
    private readonly record struct Found(JsonObject Parent, string Name, JsonNode Value);
    /// <summary>
    /// Returns null if any intermediate segment is not an object or the leaf key is absent.
    /// </summary>
    private static Found? Find(JsonObject root, string path)
    {
        JsonObject parent = root;
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length - 1; i++) if (parent[parts[i]] is JsonObject { } next) parent = next; else return null;
        return parent.TryGetPropertyValue(parts[^1], out var value) ? new Found(parent, parts[^1], value!) : null;
    }
    private sealed record CatalogFile(int SchemaVersion, Dictionary<string, string> Families, string[] Provenances, CatalogColumn[] Envelope, CatalogColumn[] Columns);
    private sealed record CatalogColumn(string Name, string Type, string[]? Paths);
    /// <summary>
    /// Recurses into nested objects but not into arrays.
    /// </summary>
    private static void DropNulls(JsonObject node)
    {
        foreach (var key in node.Where(p => p.Value is null).Select(p => p.Key).ToArray()) node.Remove(key);
        foreach (var child in node.Select(p => p.Value).OfType<JsonObject>()) DropNulls(child);
    }
    private static readonly DateTime FirstTime = new(1900,1,1,0,0,0,DateTimeKind.Utc), LastTime = new(2262,1,1,0,0,0,DateTimeKind.Utc);
    private static CatalogFile LoadCatalog()
    {
        // The resource name is fixed, so renaming the embedded file breaks loading.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorneRa.Application.dornera-market-events-v2.json") ?? throw new InvalidOperationException("Market event catalog is missing.");
        var catalog = JsonSerializer.Deserialize<CatalogFile>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidOperationException("Market event catalog is empty.");
        return catalog.SchemaVersion == SchemaVersion ? catalog : throw new InvalidOperationException("Market event catalog version mismatch.");
    }
}
