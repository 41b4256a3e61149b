/*
 * Inspects a replay archive at a path, then streams its events through the returned descriptor.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IReplayArchive
{
    Task<ReplayArchiveDescriptor> InspectAsync(string path, CancellationToken cancellationToken = default);

    IAsyncEnumerable<ReplayEvent> ReadAsync(ReplayArchiveDescriptor archive, CancellationToken cancellationToken = default);
}
