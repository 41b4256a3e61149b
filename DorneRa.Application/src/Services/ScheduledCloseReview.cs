using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// One fresh review of a scheduled close target: the exposure evidence, and the next owned working
/// order to cancel, either a bracket leg (its offset) or a replacement protection (its id, with
/// offset 1 for its OCA target leg). Neither set means the next step is the market exit.
/// </summary>
public sealed record ScheduledCloseReview(
    ScheduledCloseEvidence Evidence,
    int? CancelLegOffset,
    string? CancelProtectionId);
