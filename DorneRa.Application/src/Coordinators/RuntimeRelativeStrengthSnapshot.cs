/*
 * Holds one immutable relative-strength reading against a benchmark, with base-100 values, their
 * delta, high/low flags and a point series; by default IsAvailable is false and the strings are
 * empty.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed record RuntimeRelativeStrengthSnapshot
{
    public bool IsAvailable { get; init; }

    public string BenchmarkInstrumentKey { get; init; } = "";

    public string BenchmarkDisplaySymbol { get; init; } = "";

    public Base100Anchor Anchor { get; init; } = new();

    public DateTimeOffset TimestampUtc { get; init; }

    public DateTimeOffset MarketTimestamp { get; init; }

    public decimal SourceBase100 { get; init; }

    public decimal BenchmarkBase100 { get; init; }

    public decimal Delta { get; init; }

    public bool IsDeltaHigh { get; init; }

    public bool IsDeltaLow { get; init; }

    public IReadOnlyList<RelativeStrengthPoint> Points { get; init; } = Array.Empty<RelativeStrengthPoint>();

    public string Status { get; init; } = "";

    /// <summary>
    /// A single shared instance with every default: not available, empty strings, zero values and
    /// no points.
    /// </summary>
    public static RuntimeRelativeStrengthSnapshot Unavailable { get; } = new();

    /// <summary>
    /// Names the benchmark and a status but leaves IsAvailable false and all numbers at zero, so
    /// callers can show why data is missing.
    /// </summary>
    public static RuntimeRelativeStrengthSnapshot Missing(
        string benchmarkInstrumentKey,
        string benchmarkDisplaySymbol,
        string status) =>
        new()
        {
            BenchmarkInstrumentKey = benchmarkInstrumentKey,
            BenchmarkDisplaySymbol = benchmarkDisplaySymbol,
            Status = status
        };
}
