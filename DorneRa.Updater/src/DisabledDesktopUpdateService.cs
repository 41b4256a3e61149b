/*
 * Stands in for the desktop updater by reporting one fixed Disabled snapshot, with the given
 * reason as its user message, from every query, while applying an update fails with that same
 * reason.
 */
using System.Runtime.CompilerServices;
using DorneRa.Application.Updates;

namespace DorneRa.Updater;

/// <summary>An inert substitute used where this release cannot safely update itself.</summary>
public sealed class DisabledDesktopUpdateService : IDesktopUpdateService
{
    private readonly string _reason;

    public DisabledDesktopUpdateService(string reason)
    {
        _reason = reason;
        // Built once, so reads, checks and downloads all hand back this same instance, and
        // progress stays at zero.
        Snapshot = new DesktopUpdateSnapshot
        {
            Status = DesktopUpdateStatus.Disabled,
            ProgressPercent = 0,
            UserMessage = _reason,
        };
    }

    public DesktopUpdateSnapshot Snapshot { get; }

    public async IAsyncEnumerable<DesktopUpdateSnapshot> ReadUpdatesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled stops the stream before its single item is produced.
        cancellationToken.ThrowIfCancellationRequested();
        yield return Snapshot;
        await Task.CompletedTask;
    }

    public Task<DesktopUpdateSnapshot> CheckAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Snapshot);

    public Task<DesktopUpdateSnapshot> DownloadAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Snapshot);

    /// <summary>
    /// Throws with the same reason, so the caller learns why applying is unavailable.
    /// </summary>
    public DesktopUpdateSnapshot ApplyAndRestart(DesktopUpdateApplyRequest request) =>
        throw new InvalidOperationException(_reason);
}
