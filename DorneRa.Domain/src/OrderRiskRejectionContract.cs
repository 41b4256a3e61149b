namespace DorneRa.Domain;

public static class OrderRiskRejectionContract
{
    /// <summary>
    /// A recorded refusal names the draft's account and at least one reason; any account
    /// stop-risk evidence it carries must itself be consistent and match the refused stop risk.
    /// </summary>
    public static void Validate(TradingEvent item)
    {
        var rejection = item.RiskRejection;
        if (item.Kind != TradingEventKind.OrderRiskRejected || rejection?.Report?.Reasons is not { Count: > 0 } reasons
            || reasons.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(item.Id)
            || string.IsNullOrWhiteSpace(item.Connection) || rejection.Draft is null || rejection.Draft.Account != item.Account)
            throw new InvalidDataException("Invalid recorded risk refusal.");
        if (rejection.Report.AccountStopRisk is { } evidence)
        {
            AccountStopRiskContract.Validate(evidence);
            if (evidence.ProposedRisk != rejection.Report.StopRisk)
                throw new InvalidDataException("Proposed stop risk differs from the account budget evidence.");
        }
    }
}
