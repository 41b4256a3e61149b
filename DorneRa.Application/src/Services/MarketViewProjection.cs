using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>The runtime states to project, the instant and the scan options.</summary>
public sealed record MarketViewProjectionRequest(
    IReadOnlyList<InstrumentRuntimeState> States,
    DateTimeOffset NowUtc,
    MarketScanOptions Options);

/// <summary>The projected market view: the scan of the requested states.</summary>
public sealed record MarketViewProjectionResult(MarketAnalysisSnapshot Analysis);
