/*
 * Searches instruments by free-text query and re-resolves an existing ResolvedInstrument
 * asynchronously through the catalog.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IInstrumentCatalogService
{
    Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default);
    Task<ResolvedInstrument> ResolveAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default);
}
