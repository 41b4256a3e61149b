using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The future-trend backtest of one configuration. Building it checks that the configuration can
/// be run; the replay engine that fills a <see cref="BacktestResult"/> is not part of this program.
/// </summary>
public sealed class FutureTrendBacktest
{
    public FutureTrendBacktest(BacktestConfiguration configuration, IProgress<BacktestStudyProgress>? progress)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.StudyStartUtc is { } start && configuration.StudyEndUtc is { } end && end <= start)
            throw new ArgumentException("The study must end after it starts.");
        if (configuration.WindowBars < 1 || configuration.MaximumConcurrentPositions < 1 || configuration.SlippageTicks < 0)
            throw new ArgumentException("Window bars and concurrent positions must be at least 1; slippage cannot be negative.");
        if (configuration.InitialCash <= 0 || configuration.Quantity <= 0 || configuration.FeePerUnit < 0 ||
            configuration.StopAmount <= 0 || configuration.TargetAmount <= 0 || configuration.StopPoints <= 0 || configuration.TargetPoints <= 0)
            throw new ArgumentException("Cash, quantity, stop and target must be positive; fees cannot be negative.");
        if (configuration.TradingEnd <= configuration.TradingStart)
            throw new ArgumentException("The trading window must end after it starts.");
        if (configuration.AccountCurrency.Length != 3)
            throw new ArgumentException("The account currency must be a three-letter code.");
        // An unknown zone throws here rather than during the run.
        _ = TimeZoneInfo.FindSystemTimeZoneById(configuration.TradingTimeZoneId);
    }
}
