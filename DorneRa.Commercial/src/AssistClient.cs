using System.Diagnostics.CodeAnalysis;

namespace DorneRa.Commercial;

/// <summary>
/// Inventory snapshot; NextOffset is null when no further page of entries follows.
/// EstimatedCompressedBytes and Days are optional and stay null when absent.
/// </summary>
public sealed record CloudStorageInventory(
    DateTimeOffset SnapshotUtc,
    CloudStorageTotal Total,
    CloudStorageCategory[] Categories,
    CloudStorageEntry[] Entries,
    int? NextOffset,
    CloudStorageRemoval[] Removals,
    string? EstimatedCompressedBytes = null,
    CloudStorageDay[]? Days = null);

/// <summary>Totals over the inspected range; counts and sizes are strings, as the API sends them.</summary>
public sealed record CloudStorageTotal(string EventCount, string? EstimatedCompressedBytes = null);

/// <summary>Totals of one row family (or STREAM) over the inspected range.</summary>
public sealed record CloudStorageCategory(string Category, string EventCount, string? EstimatedCompressedBytes = null);

/// <summary>One recording held in the cloud: a (day, contract, source, installation), as ExportAsync reads it.</summary>
public sealed record CloudStorageEntry(string Day, string Origin, int ConId, string SourceId, string EventCount, string InstallationId);

/// <summary>
/// Counts and sizes are strings, as the API sends them, so callers must parse them.
/// </summary>
public sealed record CloudStorageDay(string Day, string EventCount, string? EstimatedCompressedBytes = null);

/// <summary>
/// Token ties a later removal request to this preview.
/// </summary>
public sealed record CloudRemovalPreview(string Day, string EventCount, string Token, bool AlreadyRemoved = false);

[SuppressMessage("Design", "CA1054:URI return values should not be strings", Justification = "Values mirror Commercial API JSON contract.")]
public sealed record CloudRemovalSource(string Origin, string SourceId, string InstallationId);

[SuppressMessage("Design", "CA1054:URI return values should not be strings", Justification = "Values mirror Commercial API JSON contract.")]
public sealed record CloudStorageRemoval(string Day, bool Completed, CloudRemovalSource[] Sources);
