/*
 * Loads and saves the workspace layout as one whole document, through ValueTask operations.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IWorkspaceLayoutStore
{
    ValueTask<WorkspaceLayoutDocument> LoadAsync(CancellationToken cancellationToken = default);
    ValueTask SaveAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken = default);
}
