/*
 * Appends runtime trace entries asynchronously, one entry per call.
 */
namespace DorneRa.Application.Abstractions;

public interface IRuntimeTraceStore
{
    ValueTask AppendAsync(RuntimeTraceEntry entry, CancellationToken cancellationToken = default);
}
