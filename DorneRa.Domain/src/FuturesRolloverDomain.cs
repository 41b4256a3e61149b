using System;
using System.Collections.Generic;

namespace DorneRa.Domain;

/// <summary>Settings for lightweight read-only futures rollover planning.</summary>
public sealed record FuturesRolloverOptions
{
    /// <summary>Business-day lead time before configured monthly expiry runs.</summary>
    public const int DefaultLeadDays = 2;

    /// <summary>Days before monthly expiry to start using the next configured contract.</summary>
    public int LeadDays { get; init; } = DefaultLeadDays;

    /// <summary>Returns settings with invariant lead-day values applied.</summary>
    public FuturesRolloverOptions Normalize() => this with { LeadDays = Math.Max(0, LeadDays) };
}

/// <summary>An internal instrument selection changed by rollover mode.</summary>
public sealed record FuturesRolloverReplacement
{
    /// <summary>Configured symbol normally selected before rollover.</summary>
    public required ResolvedInstrument OldInstrument { get; init; }

    /// <summary>Configured symbol normally selected on/after rollover.</summary>
    public required ResolvedInstrument NewInstrument { get; init; }

    /// <summary>Earlier monthly expiry that triggers this replacement.</summary>
    public required DateTime ExpiryDate { get; init; }

    /// <summary>True when the target symbol was already selected and guards avoid duplicates.</summary>
    public bool MergedWithExisting { get; init; }
}

/// <summary>A non-fatal rollover configuration problem shown once per session.</summary>
public sealed record FuturesRolloverWarning
{
    /// <summary>Configured futures row or lookup involved in the warning.</summary>
    public required ResolvedInstrument Instrument { get; init; }

    /// <summary>Compact warning text.</summary>
    public required string Message { get; init; }
}

/// <summary>Normalized internal instrument list plus applied replacements and warnings.</summary>
public sealed record FuturesRolloverResult
{
    /// <summary>Shared immutable empty result for callers that ignore rollover.</summary>
    public static FuturesRolloverResult Empty { get; } = new();

    /// <summary>Applied replacements in instrument-id order.</summary>
    public IReadOnlyList<FuturesRolloverReplacement> Replacements { get; init; } = [];

    /// <summary>System instruments left out of the watchlist by the rollover and dropped from the runtime.</summary>
    public IReadOnlyList<ResolvedInstrument> RemovedExpiredInstruments { get; init; } = [];

    /// <summary>Configuration warnings in instrument-id order.</summary>
    public IReadOnlyList<FuturesRolloverWarning> Warnings { get; init; } = [];

    /// <summary>True when any internal instrument selection changed.</summary>
    public bool Changed => Replacements.Count > 0;
}
