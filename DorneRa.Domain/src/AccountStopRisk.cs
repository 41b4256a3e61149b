/*
 * Checks account stop-risk evidence for internal consistency and tracks an adaptive
 * quote-subscription quota. Validate recomputes every component's risk and every reservation's
 * risk with the shared Nominal formula, then requires the recorded existing, reserved and total
 * figures to match exactly. ValidateEmbedded walks a JSON tree and validates each embedded
 * AccountStopRisk object against its sibling StopRisk and Reasons. It also checks policy limits,
 * currency and fees against the report evidence. Inconsistencies in the evidence are reported as
 * InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record AccountStopRiskAmendmentAssessment(
   [property: JsonRequired] AccountStopRiskEvidence Current,
   [property: JsonRequired] AccountStopRiskComponent? ProjectedComponent,
   [property: JsonRequired] decimal? ProjectedTotal,
   [property: JsonRequired] IReadOnlyList<string> Reasons)
{
   /// <summary>
   /// Derived and not serialized: a null projected total or any recorded reason refuses the
   /// amendment.
   /// </summary>
   [JsonIgnore]
   public bool Allowed => ProjectedTotal is not null && Reasons.Count == 0;
}

public static class AccountStopRiskContract
{
   public static void Validate(AccountStopRiskEvidence evidence)
   {
      // Null collections or a blank reason reject the evidence before any arithmetic runs.
      if (evidence.Components is null || evidence.Reservations is null || evidence.Reasons is null ||
         evidence.Reasons.Any(string.IsNullOrWhiteSpace))
      {
         throw new InvalidDataException("Incomplete account stop-risk evidence.");
      }
      try
      {
         // Intent ids are compared ordinally, so they are case-sensitive, and each intent id and
         // contract id may appear only once across components.
         var seenIntentIds = new HashSet<string>(StringComparer.Ordinal);
         var seenConIds = new HashSet<int>();
         var existing = 0m;
         foreach (var component in evidence.Components)
         {
            // A component must be either open or pending, with exactly one of the two quantities
            // positive. Its fee must equal the evidence-level fee, and its Risk must equal Nominal
            // over the combined quantity.
            if (component is null || string.IsNullOrWhiteSpace(component.IntentId) ||
               string.IsNullOrWhiteSpace(component.InstrumentKey) || !seenIntentIds.Add(component.IntentId) ||
               component.ConId <= 0 || !seenConIds.Add(component.ConId) ||
               !Enum.IsDefined(component.Direction) ||
               component.OpenQuantity < 0 || component.PendingQuantity < 0 ||
               (component.OpenQuantity > 0) == (component.PendingQuantity > 0) ||
               component.EntryPriceBasis <= 0 || component.StopPrice <= 0 || component.Multiplier <= 0 ||
               component.FeePerUnitPerSide != evidence.FeePerUnitPerSide ||
               component.Risk != Nominal(
                  component.Direction, component.OpenQuantity + component.PendingQuantity,
                  component.EntryPriceBasis, component.StopPrice, component.Multiplier, component.FeePerUnitPerSide))
            {
               throw new InvalidDataException("Account stop-risk component sizing, identity or arithmetic differs.");
            }
            // Components are summed and checked even when reasons exist, so unknown evidence still
            // needs well-formed components.
            existing += component.Risk;
         }
         // Reasons mark the risk as unknown, so all three totals must be null and reservations and
         // totals are not checked.
         if (evidence.Reasons.Count > 0)
         {
            if (evidence.ExistingRisk is not null || evidence.ReservedRisk is not null || evidence.TotalRisk is not null)
            {
               throw new InvalidDataException("Unknown account stop risk cannot carry a known total.");
            }
            return;
         }
         var reserved = 0m;
         foreach (var draft in evidence.Reservations)
         {
            if (draft?.Instrument is null || draft.Instrument.Currency != evidence.Currency ||
               draft.Quantity <= 0 || draft.EntryLimit <= 0 || draft.StopPrice <= 0 || !Enum.IsDefined(draft.Direction))
            {
               throw new InvalidDataException("Invalid account stop-risk proposal reservation.");
            }
            // A stock with a blank multiplier uses 1. Otherwise the text is parsed with the
            // invariant culture, so "100" gives 100, and an unparseable value becomes 0 and throws
            // below.
            var multiplier = draft.Instrument.SecurityType == "STK" &&
               string.IsNullOrWhiteSpace(draft.Instrument.Multiplier) ? 1m :
               decimal.TryParse(draft.Instrument.Multiplier, NumberStyles.Float,
               CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
            if (multiplier <= 0) throw new InvalidDataException("Missing reservation multiplier.");
            reserved += Nominal(
               draft.Direction, draft.Quantity, draft.EntryLimit, draft.StopPrice, multiplier,
               evidence.FeePerUnitPerSide);
         }
         // Totals must match to the unit. For example, existing 250, reserved 120 and proposed 80
         // require a TotalRisk of exactly 450.
         if (!evidence.Complete || evidence.Limit <= 0 || evidence.FeePerUnitPerSide < 0 ||
            evidence.ProposedRisk < 0 ||
            string.IsNullOrWhiteSpace(evidence.Currency) || evidence.ExistingRisk != existing ||
            evidence.ReservedRisk != reserved ||
            evidence.TotalRisk != existing + reserved + evidence.ProposedRisk)
         {
            throw new InvalidDataException("Account stop-risk totals differ from the recorded components and reservations.");
         }
      }
      catch (OverflowException ex)
      {
         // Decimal overflow in any product or sum is reported as bad data rather than escaping as
         // an arithmetic error.
         throw new InvalidDataException("Account stop-risk arithmetic overflows.", ex);
      }
   }

   public static void ValidateEmbedded(JsonElement value)
   {
      // Arrays are checked element by element, and scalar values carry no evidence, so they are
      // ignored.
      if (value.ValueKind == JsonValueKind.Array)
      {
         foreach (var item in value.EnumerateArray()) ValidateEmbedded(item);
         return;
      }
      if (value.ValueKind != JsonValueKind.Object) return;
      if (value.TryGetProperty("AccountStopRisk", out var evidenceValue) &&
         evidenceValue.ValueKind is not JsonValueKind.Null)
      {
         var evidence = JsonSerializer.Deserialize<AccountStopRiskEvidence>(evidenceValue)
            ?? throw new InvalidDataException("Missing account stop-risk evidence.");
         Validate(evidence);
         // A missing StopRisk property fails this check, as does a value that differs from the
         // evidence's ProposedRisk.
         if (!value.TryGetProperty("StopRisk", out var nested) ||
            JsonSerializer.Deserialize<decimal?>(nested) != evidence.ProposedRisk)
         {
            throw new InvalidDataException("Proposed stop risk differs from the account budget evidence.");
         }
         // Unknown or breaching attempts need a recorded rejection reason.
         if ((!evidence.Complete || evidence.TotalRisk > evidence.Limit) &&
            (!value.TryGetProperty("Reasons", out var reasons) ||
            reasons.ValueKind != JsonValueKind.Array || reasons.GetArrayLength() == 0))
         {
            throw new InvalidDataException(
               "Unknown or excessive account stop risk cannot be recorded as an allowed decision.");
         }
      }
      // A stop-risk limit in the policy, when present, must be reproduced by
      // the recorded report evidence.
      if (value.TryGetProperty("Policy", out var policyValue) &&
         policyValue.ValueKind == JsonValueKind.Object)
      {
         if (value.TryGetProperty("Report", out var rootReport) &&
            rootReport.ValueKind == JsonValueKind.Object)
         {
            ValidatePolicyReport(policyValue, rootReport);
         }
         // Nested preparation and submission reports are checked against the same root-level
         // Policy.
         foreach (var property in new[] { "PreparationRisk", "SubmissionRisk" })
         {
            if (value.TryGetProperty(property, out var risk) && risk.ValueKind is JsonValueKind.Object &&
               risk.TryGetProperty("Report", out var report)) ValidatePolicyReport(policyValue, report);
         }
      }
      // Recursion continues into every property, so nested objects are also validated at their own
      // level.
      foreach (var property in value.EnumerateObject()) ValidateEmbedded(property.Value);
   }

   // The policy's limit, currency and fee assumption must match the
   // recorded evidence.
   private static void ValidatePolicyReport(JsonElement policy, JsonElement report)
   {
      var limit = policy.TryGetProperty("MaxAccountStopRisk", out var limitValue)
         ? JsonSerializer.Deserialize<decimal?>(limitValue)
         : null;
      var recorded = report.TryGetProperty("AccountStopRisk", out var evidenceValue) &&
         evidenceValue.ValueKind is not JsonValueKind.Null;
      // A policy limit without evidence, or evidence without a policy limit, both throw.
      if ((limit is not null) != recorded)
      {
         throw new InvalidDataException("Account stop-risk policy and recorded evidence differ.");
      }
      if (!recorded) return;
      // The JSON-null case was excluded above, so deserialization is expected to produce an object
      // here.
      var evidence = JsonSerializer.Deserialize<AccountStopRiskEvidence>(evidenceValue)!;
      // GetString and GetDecimal throw if the policy's Currency or fee has the wrong JSON type.
      if (evidence.Limit != limit ||
         !policy.TryGetProperty("Currency", out var currency) || evidence.Currency != currency.GetString() ||
         !policy.TryGetProperty("EstimatedFeePerUnitPerSide", out var fee) ||
         evidence.FeePerUnitPerSide != fee.GetDecimal())
      {
         throw new InvalidDataException("Account stop-risk evidence differs from its policy limit, currency or fees.");
      }
   }

   /// <summary>
   /// Computes quantity × (adverse move per unit × multiplier + round-trip fee). A buy risks entry
   /// minus stop and a sell risks stop minus entry. A stop on the profitable side clamps to zero,
   /// leaving only fees. Example: buy 10 at 50 with stop 48, multiplier 1 and fee 0.01 gives 10 ×
   /// (2 + 0.02) = 20.2.
   /// </summary>
   private static decimal Nominal(
      OrderDirection side, decimal quantity, decimal entry, decimal stop, decimal multiplier, decimal fee) =>
      quantity * (Math.Max(0, side == OrderDirection.Buy ? entry - stop : stop - entry) * multiplier + 2 * fee);
}

/// <summary>
/// Tracks the estimated number of quote subscriptions the account allows.
/// Confirmed observations above the estimate raise it, rounded up to the
/// growth step; a quota rejection lowers it to the remaining count.
/// </summary>
public sealed class AdaptiveSubscriptionCapacity(int baseline, int growthStep)
{
   /// <summary>
   /// Starts at the baseline and changes only through the two observation methods.
   /// </summary>
   public int Estimate { get; private set; } = baseline;

   public void ObserveConfirmed(int subscriptions)
   {
      if (subscriptions > Estimate)
      {
         // Integer division rounds up to the next multiple of growthStep; with step 50, observing
         // 101 gives (101 + 49) / 50 × 50 = 150. The checked context makes overflow throw.
         Estimate = checked((subscriptions + growthStep - 1) / growthStep * growthStep);
      }
   }

   public void ObserveQuotaRejection(int remainingSubscriptions)
   {
      // A rejection replaces the estimate even when it is higher, and negative counts clamp to 0.
      Estimate = Math.Max(0, remainingSubscriptions);
   }
}
