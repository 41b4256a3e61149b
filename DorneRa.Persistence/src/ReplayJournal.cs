namespace DorneRa.Persistence;

/// <summary>
/// Market recording format numbers. DefaultFormat is a recording without a format row (raw
/// blocks); a file with its format row is DefaultFormat + 1 or later.
/// </summary>
public static class ReplayJournal
{
    public const int DefaultFormat = 0;
}
