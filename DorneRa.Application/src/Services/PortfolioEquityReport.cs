using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// An observed NetLiquidation history: the captured inputs and settings it was built from, and
/// the points, continuity gaps, per-segment and per-day periods derived from them. Only the inputs
/// are trusted; every derived value is recomputed on verification.
/// </summary>
public sealed record PortfolioEquityReport
{
    public int SchemaVersion { get; init; } = 1;
    public string Method { get; init; } = "observed-net-liquidation-v1";
    public string ProductVersion { get; init; } = "";
    public string Account { get; init; } = "";
    public string Connection { get; init; } = "";
    public string SourceRecordingId { get; init; } = "";
    public ReplayArchiveDescriptor? Archive { get; init; }
    public long EventsProcessed { get; init; }
    public DateTimeOffset? PositionUtc { get; init; }
    public PortfolioEquityConfiguration Configuration { get; init; } = new();
    public IReadOnlyList<PortfolioEquityInput> Inputs { get; init; } = [];
    public string InputSha256 { get; init; } = "";
    public IReadOnlyList<PortfolioEquityPoint> Points { get; init; } = [];
    public IReadOnlyList<PortfolioEquityGap> Gaps { get; init; } = [];
    public IReadOnlyList<PortfolioEquityPeriod> Segments { get; init; } = [];
    public IReadOnlyList<PortfolioEquityPeriod> Daily { get; init; } = [];
    public string Status { get; init; } = "";
    public IReadOnlyList<string> Assumptions { get; init; } =
    [
        "Values are the broker-reported NetLiquidation observations; nothing is interpolated or extrapolated between them.",
        "Deposits, withdrawals, transfers and fees are not separated from trading results.",
        "Each currency is reported on its own; no conversion is inferred.",
        "Drawdown is measured from the running peak of the current segment; a continuity gap restarts the peak."
    ];
}

/// <summary>The longest accepted gap between observations and the zone that splits report days.</summary>
public sealed record PortfolioEquityConfiguration
{
    public int MaximumObservationGapSeconds { get; init; } = 300;
    public string ReportingTimeZoneId { get; init; } = "Europe/Paris";
}

/// <summary>One captured portfolio event and the replay time it became available.</summary>
public sealed record PortfolioEquityInput(PortfolioEvent Event, DateTimeOffset AvailableAtUtc);

/// <summary>One NetLiquidation observation with its segment peak and drawdown.</summary>
public sealed record PortfolioEquityPoint(
    int InputOrdinal,
    string EventId,
    DateTimeOffset AvailableAtUtc,
    DateTimeOffset ValueReceivedAtUtc,
    string Generation,
    string Currency,
    int Segment,
    decimal Value,
    decimal Peak,
    decimal Drawdown,
    decimal? DrawdownPercent);

/// <summary>Where continuity broke, after which input, and why.</summary>
public sealed record PortfolioEquityGap(int InputOrdinal, DateTimeOffset AvailableAtUtc, string Reason);

/// <summary>A segment (Day null) or one report day of a segment, for one currency.</summary>
public sealed record PortfolioEquityPeriod(
    string Currency,
    int Segment,
    DateOnly? Day,
    int Observations,
    decimal FirstValue,
    decimal LastValue,
    decimal Change,
    decimal MaximumDrawdown,
    decimal? MaximumDrawdownPercent);
