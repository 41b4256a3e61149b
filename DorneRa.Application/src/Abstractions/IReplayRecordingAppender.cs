/*
 * Appends recovered replay events for one instrument to a recording. An opt-in flag, off by
 * default, requests replacing that instrument's existing data.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IReplayRecordingAppender
{
    Task<ReplayRecordingAppendResult> AppendRecoveredAsync(
        string recordingPath,
        ReplayInstrument definition,
        IReadOnlyList<ReplayEvent> events,
        bool replaceExistingInstrumentData = false,
        CancellationToken cancellationToken = default);
}
