/*
 * Counts from appending to a replay recording, including skipped duplicates.
 */
namespace DorneRa.Application.Abstractions;

public sealed record ReplayRecordingAppendResult(int AddedEvents, int SkippedExistingEvents, bool DefinitionAdded);
