/*
 * Performs a three-way merge of JSON settings documents, comparing local and remote copies against
 * their common baseline. Merge starts MergeNode at the root path "$", and MergeNode recurses
 * through MergeObjects for objects and TryMergeStableArrays for arrays whose entries share an
 * identity key. A subtree changed on only one side takes that side. Diverging changes append their
 * path to one shared conflicts list and resolve to the remote value. Rebuilt objects and arrays
 * become fresh elements through WriteElement.
 */
using System.Text.Json;

namespace DorneRa.Persistence;

/// <summary>
/// Merges portable settings without whole-profile overwrite: only fields changed
/// by only one peer propagate; diverging scalar edits are real conflicts and keep
/// the remote value.
/// </summary>
internal static class PortableSettingsThreeWayMerger
{
    /// <summary>
    /// Exists separates an absent property or list entry from a present JSON null, and
    /// default(Node) is the absent case.
    /// </summary>
    private readonly record struct Node(bool Exists, JsonElement Value);
    /// <summary>
    /// The order matters: the first name that every entry of all three arrays carries, unique
    /// within each array, becomes the match key.
    /// </summary>
    private static readonly string[] StableIdentityProperties =
    [
        "itemId",
        "persistenceKey",
        "instrumentKey",
        "sourceInstrumentKey",
        "benchmarkInstrumentKey",
        "indicatorId",
        "cardId",
        "id",
        "referenceKey",
        "role"
    ];
    private const string DisplayLayoutPath = ".displayProfiles.profiles[id=";

    public static PortableSettingsMergeResult Merge(
        JsonElement baseDocument,
        JsonElement local,
        JsonElement remote)
    {
        var conflicts = new List<string>();
        var merged = MergeNode(
            Present(baseDocument),
            Present(local),
            Present(remote),
            "$",
            conflicts);
        // Roots that are not objects merge as plain values, so a non-object result is rejected
        // only after the merge.
        if (!merged.Exists || merged.Value.ValueKind != JsonValueKind.Object)
            throw new JsonException("The merged portable settings document is not an object.");
        // Clone detaches the result from the caller's documents, because an unchanged branch can
        // be one of the input elements itself.
        return new PortableSettingsMergeResult(merged.Value.Clone(), conflicts);
    }

    private static Node MergeNode(Node baseline, Node local, Node remote, string path, List<string> conflicts)
    {
        // A deletion cannot carry a subordinate field-level edit: local deleting
        // while another node changed is an identity conflict, never a field merge.
        if (Equivalent(local, baseline)) return remote;
        if (Equivalent(remote, baseline)) return local;
        if (Equivalent(local, remote)) return local;
        // Reached only when both sides differ from the baseline and from each other: a delete
        // against an edit, or any two-sided change to a whole display profile entry, keeps remote,
        // so a remote deletion beats a local edit.
        if (!local.Exists || !remote.Exists || IsAtomic(path))
        {
            conflicts.Add(path);
            return remote;
        }

        if (local.Value.ValueKind == JsonValueKind.Object && remote.Value.ValueKind == JsonValueKind.Object)
            return Present(MergeObjects(baseline, local.Value, remote.Value, path, conflicts));
        if (local.Value.ValueKind == JsonValueKind.Array && remote.Value.ValueKind == JsonValueKind.Array
            && TryMergeStableArrays(baseline, local.Value, remote.Value, path, conflicts) is { } merged)
            return Present(merged);

        // Scalar/type divergence is an explicit conflict; the remote value wins.
        conflicts.Add(path);
        return remote;
    }

    /// <summary>
    /// Output properties are written in ordinal sorted order, not either side's order, and a
    /// property whose merged node is absent is left out, which is how deletions propagate. A
    /// missing or non-object baseline counts as empty, so each name is treated as added.
    /// </summary>
    private static JsonElement MergeObjects(Node baseline, JsonElement local, JsonElement remote, string path, List<string> conflicts)
    {
        var baseProperties = baseline.Exists && baseline.Value.ValueKind == JsonValueKind.Object
            ? baseline.Value.EnumerateObject().ToDictionary(
                static property => property.Name,
                static property => property.Value,
                StringComparer.Ordinal)
            : new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var localProperties = local.EnumerateObject().ToDictionary(
            static property => property.Name,
            static property => property.Value,
            StringComparer.Ordinal);
        var remoteProperties = remote.EnumerateObject().ToDictionary(
            static property => property.Name,
            static property => property.Value,
            StringComparer.Ordinal);
        var names = baseProperties.Keys
            .Concat(localProperties.Keys)
            .Concat(remoteProperties.Keys)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        return WriteElement(writer =>
        {
            writer.WriteStartObject();
            foreach (var name in names)
            {
                var item = MergeNode(
                    FromDictionary(baseProperties, name),
                    FromDictionary(localProperties, name),
                    FromDictionary(remoteProperties, name),
                    path + "." + name,
                    conflicts);
                if (!item.Exists) continue;
                writer.WritePropertyName(name);
                item.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Matches list entries by stable domain identity (never by position) and
    /// merges each matched entry on its own.
    /// </summary>
    private static JsonElement? TryMergeStableArrays(
        Node baseline,
        JsonElement local,
        JsonElement remote,
        string path,
        List<string> conflicts)
    {
        var baseItems = baseline.Exists && baseline.Value.ValueKind == JsonValueKind.Array
            ? baseline.Value.EnumerateArray().ToArray()
            : [];
        var localItems = local.EnumerateArray().ToArray();
        var remoteItems = remote.EnumerateArray().ToArray();
        var all = baseItems.Concat(localItems).Concat(remoteItems).ToArray();
        // With all three arrays empty there is nothing to match, and the result is an empty array.
        if (all.Length == 0) return local.Clone();
        // Example: if every entry has an itemId but two local entries share one, itemId is
        // rejected and persistenceKey is tried next.
        var identityProperty = StableIdentityProperties.FirstOrDefault(candidate =>
            all.All(item => TryGetStableIdentity(item, candidate, out _))
            && HasUniqueIdentities(baseItems, candidate)
            && HasUniqueIdentities(localItems, candidate)
            && HasUniqueIdentities(remoteItems, candidate));
        // MergeNode then records the whole array path as a conflict and keeps remote.
        if (identityProperty is null)
            return null; // ordered string/number arrays remain atomic
        var baseMap = ToIdentityMap(baseItems, identityProperty);
        var localMap = ToIdentityMap(localItems, identityProperty);
        var remoteMap = ToIdentityMap(remoteItems, identityProperty);
        // Output follows remote order, then entries only local added, then baseline-only entries,
        // which MergeNode drops because both sides removed them.
        var order = remoteItems.Select(item => Identity(item, identityProperty))
            .Concat(localItems.Select(item => Identity(item, identityProperty)))
            .Concat(baseItems.Select(item => Identity(item, identityProperty)))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return WriteElement(writer =>
        {
            writer.WriteStartArray();
            foreach (var identity in order)
            {
                var item = MergeNode(
                    FromDictionary(baseMap, identity),
                    FromDictionary(localMap, identity),
                    FromDictionary(remoteMap, identity),
                    $"{path}[{identityProperty}={identity}]",
                    conflicts);
                if (item.Exists) item.Value.WriteTo(writer);
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// True only when the path ends at the closing bracket of a displayProfiles.profiles[id=...]
    /// segment, so deeper paths such as ...[id=main].panes[cardId=x] still merge field by field.
    /// </summary>
    private static bool IsAtomic(string path) =>
        path.EndsWith(']') && path.LastIndexOf(DisplayLayoutPath, StringComparison.Ordinal) is var index
        && index >= 0 && path.IndexOf(']', index) == path.Length - 1;

    private static bool HasUniqueIdentities(IEnumerable<JsonElement> items, string property)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return items.All(item => TryGetStableIdentity(item, property, out var identity) && seen.Add(identity));
    }

    private static Dictionary<string, JsonElement> ToIdentityMap(IEnumerable<JsonElement> items, string property) =>
        items.ToDictionary(item => Identity(item, property), item => item, StringComparer.Ordinal);

    private static string Identity(JsonElement item, string property)
    {
        TryGetStableIdentity(item, property, out var identity);
        return identity;
    }

    /// <summary>
    /// Strings give their value and numbers their raw text, so 1 and 1.0 differ while the string
    /// "1" and the number 1 match. Null, empty or whitespace-only values are not identities.
    /// </summary>
    private static bool TryGetStableIdentity(JsonElement item, string property, out string identity)
    {
        identity = string.Empty;
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(property, out var value)) return false;
        identity = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
        return !string.IsNullOrWhiteSpace(identity);
    }

    private static Node FromDictionary(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var value) ? Present(value) : default;

    private static Node Present(JsonElement value) => new(true, value);

    private static bool Equivalent(Node left, Node right) =>
        left.Exists == right.Exists
        && (!left.Exists || JsonElement.DeepEquals(left.Value, right.Value));

    /// <summary>
    /// The writer is disposed, flushing its buffer, before the stream bytes are parsed, and the
    /// root is cloned because the document is disposed on return.
    /// </summary>
    private static JsonElement WriteElement(Action<Utf8JsonWriter> write)
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
            write(writer);
        using var document = JsonDocument.Parse(output.ToArray());
        return document.RootElement.Clone();
    }
}
