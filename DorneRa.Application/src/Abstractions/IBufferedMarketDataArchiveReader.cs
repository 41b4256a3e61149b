/*
 * Extends an archive reader with access to a reader over its committed data.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IBufferedMarketDataArchiveReader : IMarketDataArchiveReader
{
    IMarketDataArchiveReader Committed { get; }
}
