/*
 * Claims a completed trade closure, reporting whether the claim succeeded.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public interface ITradeClosureNotificationStore
{
    Task<bool> TryClaimAsync(CompletedTradeClosure closure, CancellationToken token = default);
}
