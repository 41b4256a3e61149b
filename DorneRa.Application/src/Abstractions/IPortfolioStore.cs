/*
 * Persistence contract for portfolio data. Events are appended one at a time, snapshots are saved
 * and then loaded by account and connection, and an account's journal entries are read back, 500
 * by default.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IPortfolioStore
{
    Task AppendAsync(PortfolioEvent item, CancellationToken cancellationToken = default);
    Task SaveSnapshotAsync(PortfolioSnapshot snapshot, CancellationToken cancellationToken = default);
    Task<PortfolioSnapshot> LoadSnapshotAsync(
        string account,
        string connection,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PortfolioJournalEntry>> ReadJournalAsync(
        string account,
        int limit = 500,
        CancellationToken cancellationToken = default);
}
