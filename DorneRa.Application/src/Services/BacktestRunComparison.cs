using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>A completed backtest as saved in the run library (<c>result.json</c>).</summary>
public sealed record BacktestRunDocument
{
    public Guid RunId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string ProductVersion { get; init; } = "";
    /// <summary>Identity of the recordings and settings the run read, so two runs can be compared.</summary>
    public string InputIdentity { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public required BacktestResult Result { get; init; }
}

/// <summary>The index entry of a saved run (<c>summary.json</c>): its settings, headline figures and result fingerprint.</summary>
public sealed record BacktestRunSummary
{
    public int SchemaVersion { get; init; }
    public Guid RunId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string ProductVersion { get; init; } = "";
    public string InputIdentity { get; init; } = "";
    public BacktestConfiguration? Configuration { get; init; }
    public BacktestStudyProgress? Study { get; init; }
    public string SignalRuleVersion { get; init; } = "";
    public string? ResultSha256 { get; init; }
    public IReadOnlyList<string>? Warnings { get; init; }
    public string Status { get; init; } = "";
    public decimal? Equity { get; init; }
    public decimal? RealizedNet { get; init; }
    public decimal? MaximumDrawdown { get; init; }
    public int ClosedTrades { get; init; }
}

/// <summary>Builds and reads the run-library index so saved runs can be listed and compared.</summary>
public static class BacktestRunComparison
{
    public static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };

    /// <summary>
    /// 3 for AutoTrade and combined runs (shared simulated account), 2 once a liquidity policy is
    /// recorded, 1 for the earlier single-strategy runs.
    /// </summary>
    public static int SummarySchema(BacktestConfiguration configuration) =>
        configuration.Strategy is BacktestStrategy.AutoTrade or BacktestStrategy.Combined ? 3
        : configuration.LiquidityPolicy is not null ? 2 : 1;

    /// <summary>Only a completed, identified run can be indexed; anything else throws.</summary>
    public static BacktestRunSummary Summarize(BacktestRunDocument run, string resultSha256)
    {
        var result = run.Result ?? throw new InvalidDataException("The run has no result.");
        if (run.RunId == Guid.Empty || string.IsNullOrWhiteSpace(run.ProductVersion) || string.IsNullOrWhiteSpace(run.InputIdentity))
            throw new InvalidDataException("The run has no identity, product version or input identity.");
        if (result.Study.Phase != BacktestStudyPhase.Completed)
            throw new InvalidDataException("Only a completed backtest study can be saved.");
        // The run library lists a schema 3 run only with its strategy's signal method.
        if (SummarySchema(result.Configuration) == 3 && result.SignalRuleVersion != (result.Configuration.Strategy == BacktestStrategy.Combined
                ? "ftf-autotrade-shared-account-v2" : "autotrade-simulated-account-selection-v2"))
            throw new InvalidDataException("AutoTrade v2 run has an incompatible signal method.");
        return new BacktestRunSummary
        {
            SchemaVersion = SummarySchema(result.Configuration),
            RunId = run.RunId,
            CreatedAtUtc = run.CreatedAtUtc,
            ProductVersion = run.ProductVersion,
            InputIdentity = run.InputIdentity,
            Configuration = result.Configuration,
            Study = result.Study,
            SignalRuleVersion = result.SignalRuleVersion,
            ResultSha256 = resultSha256,
            Warnings = run.Warnings,
            Status = result.Status,
            Equity = result.Equity,
            RealizedNet = result.RealizedNet,
            MaximumDrawdown = result.MaximumDrawdown,
            ClosedTrades = result.ClosedTrades.Count
        };
    }

    /// <summary>Runs indexed before the liquidity policy was recorded used one snapshot's size per fill.</summary>
    public static BacktestRunSummary ResolveHistoricalLiquidity(BacktestRunSummary summary) =>
        summary.Configuration is { LiquidityPolicy: null } configuration
            ? summary with { Configuration = configuration with { LiquidityPolicy = BacktestLiquidityPolicy.PerSnapshotV1 } }
            : summary;
}
