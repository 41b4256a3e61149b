/*
 * Fans each diagnostics event out to an ordered list of stores, where the first is the primary and
 * the rest are optional mirrors. Recording settings, swapped in atomically, decide per event
 * whether a text-file or daily SQLite mirror is skipped. A mirror's failure is swallowed unless it
 * is a cancellation. A failure at the primary is kept and rethrown only after every store has been
 * tried. Reads go only to the primary.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

public sealed class CompositeDiagnosticsStore : IDiagnosticsStore, IConfigurableDiagnosticsStore
{
    private readonly IReadOnlyList<IDiagnosticsStore> _stores;
    private DebugWindowSettings _recording = new();

    public CompositeDiagnosticsStore(params IDiagnosticsStore[] stores)
    {
        // Null entries are dropped, so index 0 is the first non-null store passed in.
        _stores = stores.Where(static store => store is not null).ToArray();
    }

    /// <summary>
    /// Applies the persisted Debug configuration atomically so every layout,
    /// transport, or API path consumes the same recording decision.
    /// </summary>
    public void ConfigureRecording(DebugWindowSettings settings) =>
        Volatile.Write(ref _recording, settings.Normalize());

    public async ValueTask AppendAsync(
        IBrokerDiagnosticsEvent entry,
        CancellationToken cancellationToken = default)
    {
        Exception? primaryException = null;
        for (var index = 0; index < _stores.Count; index++)
        {
            // Read on each pass, so a settings change made during the loop applies to the stores
            // not yet reached.
            var recording = Volatile.Read(ref _recording);
            // Position 0 is never skipped, even when it is a text-file store and RecordFile is
            // off.
            var optionalFileMismatch = index > 0 &&
                _stores[index] is TextFileDiagnosticsStore &&
                !recording.RecordFile;
            var optionalDatabaseMismatch = index > 0 &&
                _stores[index] is DailySqliteRuntimeTraceStore &&
                !recording.RecordSqlite;
            if (optionalFileMismatch || optionalDatabaseMismatch)
            {
                continue;
            }

            try
            {
                await _stores[index].AppendAsync(entry, cancellationToken);
            }
            catch (Exception exception) when (
                index > 0 && exception is not OperationCanceledException)
            {
                // Optional diagnostic mirrors must not prevent the primary
                // structured transport database from recording an event.
            }
            catch (Exception exception)
            {
                // Reached by any failure at index 0 and by a cancellation at a mirror. A later one
                // overwrites an earlier one, and the loop keeps going so the remaining stores
                // still get the entry.
                primaryException = exception;
            }
        }

        if (primaryException is not null)
        {
            throw primaryException;
        }
    }

    public async ValueTask<IReadOnlyList<IBrokerDiagnosticsEvent>> LoadRecentAsync(
        int take,
        CancellationToken cancellationToken = default)
    {
        if (_stores.Count == 0)
        {
            return Array.Empty<IBrokerDiagnosticsEvent>();
        }

        // The result is whatever the primary returns; a DailySqliteRuntimeTraceStore here would
        // always yield an empty list.
        return await _stores[0].LoadRecentAsync(take, cancellationToken);
    }
}
