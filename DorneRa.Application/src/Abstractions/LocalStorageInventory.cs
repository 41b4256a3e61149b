/*
 * Describes locally stored files with their upload and protection status, an inventory with
 * totals, a cleanup result and a byte-size formatter.
 */
namespace DorneRa.Application.Abstractions;

public sealed record LocalStorageItem(
    string Key,
    LocalStorageKind Kind,
    DateOnly? Day,
    long Bytes,
    string Fingerprint,
    Guid? SourceId,
    long? LastSequence,
    long ConfirmedSequence,
    LocalUploadState UploadState,
    string? Protection,
    string Error)
{
    /// <summary>
    /// An item can be deleted only when no Protection reason is set.
    /// </summary>
    public bool CanDelete => Protection is null;
    /// <summary>
    /// Release also requires a journal whose upload is confirmed.
    /// </summary>
    public bool CanRelease =>
        CanDelete && Kind == LocalStorageKind.Journal && UploadState == LocalUploadState.Confirmed;

    /// <summary>
    /// Null when LastSequence is unknown, and clamped at zero: last 120 with confirmed 100 gives
    /// 20, last 90 gives 0.
    /// </summary>
    public long? PendingSequences =>
        LastSequence is { } last ? Math.Max(0L, last - ConfirmedSequence) : null;
}

public sealed record LocalStorageInventory(
    IReadOnlyList<LocalStorageItem> Items,
    long TotalBytes,
    long? FreeBytes,
    string Root);

public sealed record LocalStorageCleanupResult(
    int DeletedFiles,
    long FreedBytes,
    IReadOnlyList<string> Messages);

public static class LocalStorageSize
{
    /// <summary>
    /// Uses binary units with the current culture: 1536 bytes gives 1.5 Kio, and anything under
    /// 1024, negatives included, falls to the Kio branch.
    /// </summary>
    public static string Format(long bytes)
        => bytes switch
        {
            >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:N2} Gio",
            >= 1024L * 1024 => $"{bytes / 1024d / 1024:N1} Mio",
            _ => $"{bytes / 1024d:N1} Kio"
        };
}
