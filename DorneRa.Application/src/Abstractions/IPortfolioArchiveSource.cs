/*
 * Exposes a replay archive reader and captures an archive, returning its descriptor.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IPortfolioArchiveSource
{
    IReplayArchive ArchiveReader { get; }
    Task<ReplayArchiveDescriptor> CaptureArchiveAsync(CancellationToken token = default);
}
