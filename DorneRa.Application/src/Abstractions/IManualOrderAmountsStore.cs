/*
 * Persists LegacyManualOrderAmounts for one account at a time, with loads and saves addressed by
 * the same account string.
 */
using DorneRa.Application.Services;

namespace DorneRa.Application.Abstractions;

public interface IManualOrderAmountsStore
{
    Task<LegacyManualOrderAmounts> LoadAsync(string account, CancellationToken cancellationToken = default);
    Task SaveAsync(string account, LegacyManualOrderAmounts amounts, CancellationToken cancellationToken = default);
}
