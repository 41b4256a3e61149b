using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Checks recorded amendment risk checks: the event identity ties the check to its parent's
/// account and the captured session, and a check recorded by this product version must give its
/// recorded report again when its recorded inputs are evaluated.
/// </summary>
public static class OrderAmendmentRiskCheckValidator
{
    public static void Validate(TradingEvent item)
    {
        OrderAmendmentRiskCheck? check = item.AmendmentRiskCheck;
        if (item.Kind != TradingEventKind.OrderAmendmentRiskChecked || check?.Context?.Session is not { ConnectedAtUtc: not null } session
            || item.Id != check.Id || item.Generation != "amend-risk:" + check.Id || item.Account != check.Parent.Plan.Draft.Account
            || item.ReceivedAtUtc != check.Context.NowUtc || item.Connection != BrokerConnectionIdentity.From(session).Key)
            throw new InvalidDataException("Invalid amendment risk check event identity.");
        Validate(check);
    }

    public static void Validate(OrderAmendmentRiskCheck check)
    {
        if (string.IsNullOrWhiteSpace(check.Id) || string.IsNullOrWhiteSpace(check.AmendmentId)
            || string.IsNullOrWhiteSpace(check.ProductVersion) || !Enum.IsDefined(check.Stage)
            || check.Change is null || check.Context is null || check.Report is not { } report
            || report.Allowed != (report.Reasons.Count == 0) || report.Reasons.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Incomplete amendment risk check.");
        if (report.StopRiskBudget is { } budget) AccountStopRiskContract.Validate(budget.Current);
        // Another version may review differently, so only this version's checks are re-evaluated.
        if (check.ProductVersion != OrderCommandService.ProductVersion) return;
        OrderAmendmentRiskReport evaluated = OrderCommandService.EvaluateAmendmentRiskCheck(check with { Report = null }).Report;
        if (JsonSerializer.Serialize(evaluated) != JsonSerializer.Serialize(report))
            throw new InvalidDataException("The recorded amendment risk report differs from the one its recorded inputs give.");
    }

    /// <summary>Validates every amendment risk check embedded anywhere in a journal payload.</summary>
    public static void ValidateEmbedded(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) ValidateEmbedded(item);
            return;
        }
        if (value.ValueKind != JsonValueKind.Object) return;
        foreach (var property in value.EnumerateObject())
        {
            if (property.NameEquals("AmendmentRiskCheck") && property.Value.ValueKind == JsonValueKind.Object)
                Validate(property.Value.Deserialize<OrderAmendmentRiskCheck>()
                    ?? throw new InvalidDataException("Missing amendment risk check."));
            else if (property.NameEquals("AmendmentRiskChecks") && property.Value.ValueKind == JsonValueKind.Array)
                foreach (var item in property.Value.EnumerateArray())
                    Validate(item.Deserialize<OrderAmendmentRiskCheck>() ?? throw new InvalidDataException("Missing amendment risk check."));
            else ValidateEmbedded(property.Value);
        }
    }
}
