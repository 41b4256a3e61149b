/*
 * Holds the interval between queued backfill requests; Normalize returns a copy with that interval
 * clamped between bounds derived from the per-second rate limits.
 */
namespace DorneRa.Domain;

public sealed record BrokerOperationSettings
{
    public const double DefaultHistoricalRequestRatePerSecond = 1;
    public const double MinimumHistoricalRequestRatePerSecond = 0.1;
    public const double MaximumHistoricalRequestRatePerSecond = 2.5;
    public const double DefaultRequestIntervalSeconds = 1;
    /// <summary>
    /// Intervals are inverses of rates: 2.5 requests per second gives a 0.4 second minimum, and 0.1
    /// per second gives a 10 second maximum.
    /// </summary>
    public const double MinimumRequestIntervalSeconds = 1d / MaximumHistoricalRequestRatePerSecond;
    public const double MaximumRequestIntervalSeconds = 1d / MinimumHistoricalRequestRatePerSecond;

    public double Base100BackfillQueueIntervalSeconds { get; init; } = DefaultRequestIntervalSeconds;

    public BrokerOperationSettings Normalize() => this with
    {
        Base100BackfillQueueIntervalSeconds = Math.Clamp(
            Base100BackfillQueueIntervalSeconds,
            MinimumRequestIntervalSeconds,
            MaximumRequestIntervalSeconds)
    };
}
