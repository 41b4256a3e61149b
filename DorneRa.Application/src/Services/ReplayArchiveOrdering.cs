/*
 * Flattens nested replay archive descriptors into leaf journals, rejects duplicate journal
 * identities, and orders the leaves for merging under one named policy. Prepare recursively
 * flattens the parts and stamps the policy name. It also adds the fixed quality notes and replaces
 * the per-part capture summary messages with one combined summary. Order sorts leaves by start
 * time, putting those with an identity before those without, then by identity and finally by
 * original position. Both Prepare and Order run Validate first.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class ReplayArchiveOrdering
{
    public const string Policy = "receipt-time-recording-identity-v1";

    /// <summary>
    /// An explicit merge identity wins. Otherwise the identity is the lower-cased kind name, a
    /// slash and the recording id, so a kind named Market with id r1 gives "market/r1". With
    /// neither, the identity is null.
    /// </summary>
    public static string? Identity(ReplayArchiveDescriptor part) =>
        part.MergeIdentity ?? (part.SourceRecordingId is null
            ? null
            : $"{part.Kind.ToString().ToLowerInvariant()}/{part.SourceRecordingId}");

    public static ReplayArchiveDescriptor Prepare(ReplayArchiveDescriptor archive)
    {
        // An archive with no policy or with this policy is accepted; any other policy name throws.
        if (archive.MergeOrderPolicy is not null && archive.MergeOrderPolicy != Policy)
            throw new InvalidDataException("Unsupported recording merge order policy.");
        // A leaf archive is returned unchanged, with no policy stamp or quality notes added.
        if (archive.Parts.Count == 0) return archive;
        // Each part is prepared first, so nested policy names are checked too, and is then
        // flattened to its leaves.
        var leaves = archive.Parts.Select(Prepare).SelectMany(Leaves).ToArray();
        Validate(leaves);
        var quality = archive.QualityMessage;
        // Notes are added only when not already present, so running Prepare again does not repeat
        // them.
        if (!quality.Contains(Quality, StringComparison.Ordinal))
            quality += " " + Quality;
        if (leaves.Any(part => Identity(part) is null)
            && !quality.Contains(Fallback, StringComparison.Ordinal))
            quality += " " + Fallback;
        // The leaves' own capture messages are removed from the text so that only the combined
        // summary's message remains.
        foreach (var part in leaves)
            if (part.CaptureSummary is { } previous)
                quality = quality.Replace(
                    previous.QualityMessage,
                    string.Empty,
                    StringComparison.Ordinal);
        var captureSummary = RecordingCaptureSummary.Combine(
            leaves.Select(part => part.CaptureSummary ?? new(
                0,
                0,
                0,
                part.EventCount,
                0)));
        // The archive's earlier summary message is removed as well before the combined one is
        // appended.
        if (archive.CaptureSummary is { } archiveSummary)
            quality = quality.Replace(
                archiveSummary.QualityMessage,
                string.Empty,
                StringComparison.Ordinal);
        if (!quality.Contains(captureSummary.QualityMessage, StringComparison.Ordinal))
            quality = $"{quality.TrimEnd()} {captureSummary.QualityMessage}";
        return archive with
        {
            Parts = leaves,
            MergeOrderPolicy = Policy,
            QualityMessage = quality.Trim(),
            CaptureSummary = captureSummary,
        };
    }

    public static void Validate(IEnumerable<ReplayArchiveDescriptor> parts)
    {
        // The check is ordinal and skips null identities, so any number of journals without an
        // identity may be selected together.
        var duplicates = parts.SelectMany(Leaves).Select(Identity).Where(id => id is not null)
            .GroupBy(id => id!, StringComparer.Ordinal)
            .Any(group => group.Count() > 1);
        if (duplicates)
            throw new InvalidDataException("Select only one copy of each recording journal; duplicate identities would replay the same events twice.");
    }

    public static ReplayArchiveDescriptor[] Order(IReadOnlyList<ReplayArchiveDescriptor> parts)
    {
        Validate(parts);
        // The original index is the last key, so identity-less leaves with equal start times keep
        // their selection order.
        return parts.SelectMany(Leaves).Select((part, index) => new { part, index })
            .OrderBy(x => x.part.StartUtc)
            .ThenBy(x => Identity(x.part) is null ? 1 : 0)
            .ThenBy(x => Identity(x.part), StringComparer.Ordinal)
            .ThenBy(x => x.index).Select(x => x.part).ToArray();
    }

    /// <summary>
    /// Flattens depth-first and left to right, keeping the order in which parts are listed.
    /// </summary>
    private static IEnumerable<ReplayArchiveDescriptor> Leaves(ReplayArchiveDescriptor part) =>
        part.Parts.Count == 0
            ? [part]
            : part.Parts.SelectMany(Leaves);

    public const string Quality =
        "Independent journals merge by availability time, then journal start and persistent identity, preserving each journal's sequence. Equal-time cross-journal order is deterministic, not proof of original global callback order.";
    public const string Fallback =
        "Some recordings have no persistent identity. Their equal-time ties retain selection order; keep that selection order when copying or repeating this study.";
}
