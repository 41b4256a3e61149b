using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// A performance audit of one recorded account: the observed NetLiquidation history with its
/// drawdown, as reconstructed from the captured portfolio recording.
/// </summary>
public sealed record PortfolioPerformanceReport
{
    public int SchemaVersion { get; init; } = 1;
    public PortfolioEquityReport Equity { get; init; } = new();
}

/// <summary>Reads a performance audit back and recomputes what it derives before trusting it.</summary>
public static class PortfolioPerformance
{
    public static async Task<PortfolioPerformanceReport> ReadVerifiedAsync(Stream input, CancellationToken token = default)
    {
        var report = await JsonSerializer.DeserializeAsync<PortfolioPerformanceReport>(input, PortfolioEquityExport.JsonOptions, token)
            ?? throw new InvalidDataException("Missing performance report.");
        if (report.SchemaVersion != 1) throw new InvalidDataException("Unsupported performance report format.");
        PortfolioEquityExport.Verify(report.Equity, token);
        return report;
    }
}
