using System.Collections.Concurrent;

namespace DorneRa.Persistence;

/// <summary>
/// Remembers, for this process, which SQLite files a store has already brought to its schema, so
/// a batch does not run the schema script again. A file is known by its full path and its creation
/// time: a file that is missing, new or replaced since it was marked is prepared again.
/// </summary>
internal static class SqliteSchemaMemo
{
    private static readonly ConcurrentDictionary<(string Scope, string Path), DateTime> Ensured = new();

    /// <summary>Taken before the connection opens, because opening creates a missing file; null when absent.</summary>
    public static DateTime? Observe(string path)
    {
        var fullPath = Path.GetFullPath(path);
        return File.Exists(fullPath) ? File.GetCreationTimeUtc(fullPath) : null;
    }

    public static bool IsEnsured(string scope, string path, DateTime? observedBeforeOpen)
        => observedBeforeOpen is { } observed
           && Ensured.TryGetValue((scope, Path.GetFullPath(path)), out var ensured) && ensured == observed;

    /// <summary>Called only after the schema step succeeded.</summary>
    public static void MarkEnsured(string scope, string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (Observe(fullPath) is { } created) Ensured[(scope, fullPath)] = created;
    }
}
