namespace DorneRa.Application.Services;

/// <summary>
/// Publishes an export file all at once: the content is written and checked in a temporary file
/// beside the destination, flushed to disk, then moved over the destination. A reader never sees a
/// half-written export, and an export never replaces one of its own sources or lands in a
/// protected folder.
/// </summary>
public static class AtomicFileExport
{
    /// <summary>The full path with every linked component followed, so two spellings of one file compare equal.</summary>
    public static string ResolvePath(string path)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(full);
        var resolved = parent is null ? full : Path.Combine(ResolvePath(parent), Path.GetFileName(full));
        FileSystemInfo info = Directory.Exists(resolved) ? new DirectoryInfo(resolved) : new FileInfo(resolved);
        return info.LinkTarget is null ? resolved : info.ResolveLinkTarget(true)?.FullName ?? resolved;
    }

    /// <summary>Refuses a destination that is one of the given source files.</summary>
    public static void ValidateDestination(string destination, IReadOnlyList<string> sources)
    {
        var target = ResolvePath(destination);
        if (sources.Any(source => !string.IsNullOrWhiteSpace(source) && PathEquals(ResolvePath(source), target)))
            throw new IOException("An export cannot replace one of its own source files.");
    }

    /// <summary>Refuses a destination inside the directory (or the directory itself).</summary>
    public static void ValidateOutsideDirectory(string destination, string directory)
    {
        var target = ResolvePath(destination);
        var root = ResolvePath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (PathEquals(target, root) || target.StartsWith(root + Path.DirectorySeparatorChar, Comparison))
            throw new IOException("Choose an export destination outside " + root + ".");
    }

    /// <summary>
    /// Calls <paramref name="write"/> with a temporary path beside the destination; once it returns
    /// the file is flushed and moved into place. An existing destination is replaced only when
    /// <paramref name="overwrite"/> is set. The temporary file never outlives a failure.
    /// </summary>
    public static async Task PublishAsync(
        string destination,
        Func<string, CancellationToken, Task> write,
        IReadOnlyList<string> sources,
        bool overwrite,
        CancellationToken token = default)
    {
        var target = Path.GetFullPath(destination);
        ValidateDestination(target, sources);
        if (!overwrite && File.Exists(target)) throw new IOException("The export destination already exists.");
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await write(temporary, token);
            await using (var flush = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                flush.Flush(flushToDisk: true);
            token.ThrowIfCancellationRequested();
            if (!overwrite && File.Exists(target)) throw new IOException("The export destination already exists.");
            File.Move(temporary, target, overwrite);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static StringComparison Comparison => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static bool PathEquals(string left, string right) => string.Equals(left, right, Comparison);
}
