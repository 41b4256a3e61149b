/*
 * Holds a broker diagnostic event record, records describing a repair of exit order quantities,
 * and helpers for screen positions of floating windows. Trade window positions are checked against
 * fixed limits and merged with a saved list. The clock, dashboard and week view positions are read
 * from a layout document, or written back into a new copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneRa.Domain;

/// <summary>
/// Only the timestamp, severity, source and message have defaults; the request, instrument, error
/// code and payload stay null unless set.
/// </summary>
public sealed record IBrokerDiagnosticsEvent
{
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public BrokerDiagnosticSeverity Severity { get; init; } = BrokerDiagnosticSeverity.Info;

    public BrokerDiagnosticKind Kind { get; init; }

    public string Source { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public int? RequestId { get; init; }

    public string InstrumentKey { get; init; }

    public int? ErrorCode { get; init; }

    public string Payload { get; init; }
}

public sealed record ExitQuantityRepairStep(int LegOffset, int OrderId, long PermanentId, decimal Filled, decimal CurrentRemaining, decimal DesiredRemaining, decimal DesiredTotal);
public sealed record ExitQuantityRepairReview(BracketProtectionAssessment ObservedProtection, BracketProtectionAssessment CalculatedProtection, decimal OpenQuantity, decimal NominalStopRisk, IReadOnlyList<ExitQuantityRepairStep> Steps);

public static class FloatingTradePositions
{
    public static IReadOnlyList<FloatingTradeWindowPosition> Validate(IEnumerable<FloatingTradeWindowPosition> positions)
    {
        var rows = positions.ToArray();
        // Any breach throws: more than 500 rows, a blank key or one over 256 characters, a
        // coordinate outside ±1,000,000, or two keys equal ignoring case. Otherwise the
        // materialized array is returned.
        if (rows.Length > 500 || rows.Any(row => string.IsNullOrWhiteSpace(row.InstrumentKey) || row.InstrumentKey.Length > 256 || row.X is < -1000000 or > 1000000 || row.Y is < -1000000 or > 1000000) || rows.Select(row => row.InstrumentKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length) throw new ArgumentException("Review at most 500 unique Trade positions with valid instrument identities and screen coordinates from -1000000 to 1000000.");
        return rows;
    }

    public static List<FloatingTradeWindowPosition> Merge(IEnumerable<FloatingTradeWindowPosition> local, IEnumerable<FloatingTradeWindowPosition> saved)
    {
        var savedRows = Validate(saved);
        // Saved rows win: local "ES" and saved "es" match ignoring case, so only the saved row is
        // kept.
        var keys = savedRows.Select(row => row.InstrumentKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Validating the union again enforces the 500-row limit and key uniqueness across both
        // lists.
        return Validate(Validate(local).Where(row => !keys.Contains(row.InstrumentKey)).Concat(savedRows)).ToList();
    }
}
public sealed record FloatingWindowPosition(string Window, int X, int Y);

public static class FloatingWindowPositions
{
    public static IReadOnlyList<FloatingWindowPosition> Read(WindowLayoutDocument window)
    {
        var positions = new List<FloatingWindowPosition>();
        // Positions come out in a fixed order: Clock, Dashboard, WeekView.
        Add("Clock", window.FloatingClock.X, window.FloatingClock.Y);
        Add("Dashboard", window.FloatingDashboard.X, window.FloatingDashboard.Y);
        Add("WeekView", window.FloatingWeekView.X, window.FloatingWeekView.Y);
        return positions;
        // A window is listed only when both X and Y are set; if either is null it is skipped
        // without error, and an out-of-range pair throws.
        void Add(string name, int? x, int? y) { if (x is { } xv && y is { } yv && (xv is < -1000000 or > 1000000 || yv is < -1000000 or > 1000000)) throw new ArgumentException(name + " position exceeds -1000000–1000000."); else if (x is not null && y is not null) positions.Add(new(name, x.Value, y.Value)); }
    }

    /// <summary>
    /// Names match case-sensitively and the coordinates are not range-checked here.
    /// </summary>
    public static WindowLayoutDocument Set(WindowLayoutDocument window, FloatingWindowPosition position) => position.Window switch
    {
        "Clock" => window with { FloatingClock = window.FloatingClock with { X = position.X, Y = position.Y } },
        "Dashboard" => window with { FloatingDashboard = window.FloatingDashboard with { X = position.X, Y = position.Y } },
        "WeekView" => window with { FloatingWeekView = window.FloatingWeekView with { X = position.X, Y = position.Y } },
        _ => throw new ArgumentException("Unknown floating window.")
    };
}
