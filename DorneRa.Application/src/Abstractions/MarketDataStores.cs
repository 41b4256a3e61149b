/*
 * Immutable records for market data: a replayed event paired with its recording path, a time
 * window per contract and stream with optional provenance, and a sequenced raw row.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public sealed record CommittedMarketEvent(string RecordingPath, ReplayEvent Event);

public sealed record MarketCoverage(
    int ConId,
    string Stream,
    DateTimeOffset From,
    DateTimeOffset To,
    bool Empty,
    string? SourceId = null,
    string? Origin = null,
    string? Evidence = null,
    DateTimeOffset? VerifiedAt = null);

public sealed record MarketCloudEvent(
    long Sequence,
    int ConId,
    string Family,
    DateTimeOffset Timestamp,
    string Row);
