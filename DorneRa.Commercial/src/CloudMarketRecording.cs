/*
 * Immutable records in which a catalog pairs a read-only list of recordings with an optional next
 * offset.
 */
namespace DorneRa.Commercial;

/// <summary>
/// Revision is optional and defaults to null when omitted.
/// </summary>
public sealed record CloudMarketRecording(string Origin,System.DateOnly Date,int ConId,string SourceId,string InstallationId,string EventCount,string LastSequence,System.DateTimeOffset SnapshotUtc,string? Revision=null);
public sealed record CloudMarketCatalog(System.Collections.Generic.IReadOnlyList<CloudMarketRecording> Recordings,int? NextOffset);
