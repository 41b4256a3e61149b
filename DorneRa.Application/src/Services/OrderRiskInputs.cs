using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Cuts a risk context down to what a risk review reads, so that a journaled review records what
/// was evaluated and nothing else: the journal tail, earlier amendment checks, paper runs, refusals
/// and scheduled-close progress are left out, and the market list is copied.
/// </summary>
public static class OrderRiskInputs
{
    public static OrderRiskContext Capture(OrderRiskContext context) => context with
    {
        Ledger = context.Ledger with
        {
            Journal = [], AmendmentRiskChecks = null, StrategyPaperRuns = null,
            RiskRejections = [], ScheduledCloses = []
        },
        Market = [.. context.Market]
    };
}
