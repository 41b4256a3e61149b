/*
 * Stores broker diagnostics events one at a time and loads recent ones limited by a take count; a
 * second contract applies debug window recording settings.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IDiagnosticsStore
{
    ValueTask AppendAsync(
        IBrokerDiagnosticsEvent entry,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<IBrokerDiagnosticsEvent>> LoadRecentAsync(
        int take,
        CancellationToken cancellationToken = default);
}

public interface IConfigurableDiagnosticsStore
{
    void ConfigureRecording(DebugWindowSettings settings);
}
