/*
 * Stores one startup update attempt as JSON at a fixed path, to be read, replaced or deleted.
 */
using System.Text.Json;
using DorneRa.Application.Updates;

namespace DorneRa.Updater;

public sealed class FileStartupUpdateAttemptStore : IStartupUpdateAttemptStore
{
    private readonly string _path;
    public FileStartupUpdateAttemptStore(string path) { _path = path; }
    /// <summary>
    /// A missing file gives null, but JSON that deserializes to null throws instead.
    /// </summary>
    public StartupUpdateAttempt? Read() => File.Exists(_path) ? JsonSerializer.Deserialize<StartupUpdateAttempt>(File.ReadAllText(_path)) ?? throw new InvalidDataException("Invalid startup update receipt.") : null;
    public void Write(StartupUpdateAttempt attempt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temp file is flushed to disk before it replaces the target, and the finally deletes
        // it if the move never happened.
        try { using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, attempt); stream.Flush(true); } File.Move(tmp, _path, overwrite: true); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public void Clear() { if (File.Exists(_path)) File.Delete(_path); }
}
