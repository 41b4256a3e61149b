using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>One recording in a copy set: its numbered file, source name, bytes and hash, and the descriptor it inspected to.</summary>
public sealed record RecordingCopyFile(
    string Name,
    string SourceName,
    long Bytes,
    string Sha256,
    DateTimeOffset CapturedUtc,
    ReplayRecordingKind Kind,
    long Events,
    long LastSequence,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc,
    bool HasReceptionOrder,
    string? SourceRecordingId);

/// <summary>The manifest of a copy set (<c>dornera-recordings.json</c>).</summary>
public sealed record RecordingCopyManifest(
    int SchemaVersion,
    string ProductVersion,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<RecordingCopyFile> Files,
    IReadOnlyList<ReplayInstrument> InitialDefinitions);

/// <summary>A verified copy set: its folder, manifest and the descriptors of its recordings in order.</summary>
public sealed record RecordingCopyInspection(
    string Directory,
    RecordingCopyManifest Manifest,
    IReadOnlyList<ReplayArchiveDescriptor> Recordings);
