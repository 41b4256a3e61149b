/*
 * Builds paths under a per-user folder inside local application data, prefixing caller-supplied
 * parts with that root before joining them.
 */
using System;
using System.IO;

namespace DorneRa.Domain;

/// <summary>Single source of the per-user local data layout.</summary>
public static class LocalDataDirectory
{
    public const string FolderName = "DorneRa";

    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);

    public static string Combine(params string[] parts)
    {
        // Root fills the extra first slot so Path.Combine places every caller part beneath it.
        var values = new string[parts.Length + 1];
        values[0] = Root;
        Array.Copy(parts, 0, values, 1, parts.Length);
        return Path.Combine(values);
    }
}
