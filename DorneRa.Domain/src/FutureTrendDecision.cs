/*
 * Immutable value record holding one trend decision: its time block, first and last source and
 * optional benchmark values, direction, reason and entry gate.
 */
using System;

namespace DorneRa.Domain;

public sealed record FutureTrendDecision(long Sequence, DateTimeOffset AvailableAtUtc, DateTimeOffset BlockStartUtc,
    DateTimeOffset BlockEndUtc, decimal SourceFirst, decimal SourceLast, decimal? BenchmarkFirst, decimal? BenchmarkLast,
    decimal? RelativePercent, string CandidateKey, int Direction, FutureTrendDecisionReason Reason, FutureTrendEntryGate Gate);
