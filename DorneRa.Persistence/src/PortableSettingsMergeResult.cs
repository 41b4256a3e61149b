using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorneRa.Persistence;

/// <summary>
/// Result of merging the portable settings document, together with the
/// paths that ended in a conflict.
/// </summary>
internal sealed record PortableSettingsMergeResult(
    JsonElement Document,
    IReadOnlyList<string> ConflictPaths);
