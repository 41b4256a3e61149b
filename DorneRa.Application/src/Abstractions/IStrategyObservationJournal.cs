/*
 * Records one strategy observation: a header, then frames appended in turn, then a terminal record
 * passed to CloseAsync.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IStrategyObservationJournal
{
    StrategyObservationHeader Header { get; }
    Task AppendAsync(StrategyObservationFrame frame, CancellationToken token = default);
    Task CloseAsync(StrategyObservationTerminal terminal, CancellationToken token = default);
}
