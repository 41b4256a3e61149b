/*
 * Outcome of building a market dashboard: Ready, or one reason it is not, from invalid
 * configuration to no candidates.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using System.Runtime.CompilerServices;

namespace DorneRa.Application.Services;

public enum MarketDashboardStatus
{
    Ready,
    InvalidConfiguration,
    MissingInstrument,
    AmbiguousInstrument,
    MissingAnchor,
    NoAlignedBars,
    StaleData,
    InsufficientHistory,
    NoCandidates,
}
