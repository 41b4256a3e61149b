/*
 * Declares async cloud storage operations: inspect an inventory by from/to range, category and
 * offset; preview a day's removal, and remove using a preview of the kind PreviewAsync returns;
 * export one entry or a whole day at a snapshot time into a caller-supplied stream; and fetch a
 * possibly null set of removed source ids.
 */
using System.IO;

namespace DorneRa.Commercial;

public interface ICloudStorageClient
{
    Task<CloudStorageInventory> InspectAsync(string from, string to, string category, int offset,
        CancellationToken token);

    Task<CloudRemovalPreview> PreviewAsync(string day, CancellationToken token);

    Task<bool> RemoveAsync(CloudRemovalPreview preview, CancellationToken token);

    Task ExportAsync(CloudStorageEntry entry, DateTimeOffset snapshot,
        string category, Stream destination, CancellationToken token);

    Task ExportDayAsync(CloudStorageDay day, DateTimeOffset snapshot,
        Stream destination, CancellationToken token);

    Task<IReadOnlySet<Guid>?> RemovedSourcesAsync(CancellationToken token);
}
