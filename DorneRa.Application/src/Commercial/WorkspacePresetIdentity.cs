/*
 * Accepts ids of 1 to 64 ASCII letters, digits, '-', '_', '.' or ':'; null or empty fails.
 */
using System.Linq;

namespace DorneRa.Application.Commercial;

public static class WorkspacePresetIdentity
{
    public static bool IsValid(string? id)
        => id is { Length: >= 1 and <= 64 } && id.All(c
            => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':');
}
