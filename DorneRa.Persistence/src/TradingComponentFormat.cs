/*
 * Works out which stored-format version a JSON payload needs and raises the version recorded in
 * the trading_info table to match. The payload is scanned recursively for marker property names
 * and method strings. RequiredVersion checks the newest markers first, so the first match wins:
 * amendment risk checks give 20, account stop risk gives 19, combined markers give 18, and
 * otherwise Version yields 17, 15 or 0. For 20 and 19 the embedded validators run first, so a
 * payload that fails them is never upgraded.
 */
using DorneRa.Domain;
using System.Text.Json;
using DorneRa.Application.Services;

namespace DorneRa.Persistence;

internal static class TradingComponentFormat
{
    internal static bool OcaRequired(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Any(OcaRequired),
        JsonValueKind.Object => value.EnumerateObject().Any(p => p.NameEquals("OcaTarget") && p.Value.ValueKind != JsonValueKind.Null || OcaRequired(p.Value)),
        _ => false
    };

    internal static bool CombinedRequired(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Any(CombinedRequired),
        JsonValueKind.Object => value.EnumerateObject().Any(p => (p.NameEquals("CombinedBatch") || p.NameEquals("CombinedMember")) && p.Value.ValueKind != JsonValueKind.Null || (p.NameEquals("Method") && p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() == "committed-combined-account-priority-v4") || CombinedRequired(p.Value)),
        _ => false
    };

    internal static bool AccountStopRiskRequired(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Any(AccountStopRiskRequired),
        JsonValueKind.Object when value.TryGetProperty("Schema", out var schema) && schema.TryGetInt32(out var version) && version == 4 && value.TryGetProperty("Configuration", out _) && value.TryGetProperty("Method", out _) => true,
        JsonValueKind.Object => value.EnumerateObject().Any(p => (p.NameEquals("MaxAccountStopRisk") || p.NameEquals("AccountStopRisk")) && p.Value.ValueKind != JsonValueKind.Null || AccountStopRiskRequired(p.Value)),
        _ => false
    };

    internal static bool AmendmentRiskRequired(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Any(AmendmentRiskRequired),
        JsonValueKind.Object => value.EnumerateObject().Any(p => (p.NameEquals("AmendmentRiskCheck") || p.NameEquals("AmendmentRiskChecks")) && p.Value.ValueKind != JsonValueKind.Null || AmendmentRiskRequired(p.Value)),
        _ => false
    };

    private static int RequiredVersion(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        if (AmendmentRiskRequired(document.RootElement))
        {
            // A payload that needs version 20 must also satisfy the account stop risk contract,
            // since it is validated against both.
            OrderAmendmentRiskCheckValidator.ValidateEmbedded(document.RootElement);
            AccountStopRiskContract.ValidateEmbedded(document.RootElement);
            return 20;
        }

        if (AccountStopRiskRequired(document.RootElement))
        {
            AccountStopRiskContract.ValidateEmbedded(document.RootElement);
            return 19;
        }

        return CombinedRequired(document.RootElement)
            ? 18
            : Version(document.RootElement);
    }

    /// <summary>
    /// Zero means no marker was found anywhere in the payload.
    /// </summary>
    internal static bool Required(string payload) => RequiredVersion(payload) > 0;

    internal static async Task UpgradeAsync(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction? transaction, string payload, CancellationToken token)
    {
        var version = RequiredVersion(payload);
        // No marker means nothing to record, so the stored version is left as it is.
        if (version == 0)
            return;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The WHERE clause only ever raises the version: if 19 is stored and the payload needs 18,
        // no row changes.
        command.CommandText = "UPDATE trading_info SET version=$version WHERE version<$version";
        command.Parameters.AddWithValue("$version", version);
        await command.ExecuteNonQueryAsync(token);
    }

    internal static int Version(JsonElement element)
    {
        var result = 0;
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                result = Math.Max(result, Version(item));
                // 17 is the highest value Version can return, so the rest of the array need not be
                // scanned.
                if (result == 17) return result;
            }
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.NameEquals("OcaTarget") && property.Value.ValueKind != JsonValueKind.Null)
                    return 17;
                // These markers give 15, but the scan goes on, since a nested non-null OcaTarget
                // can still lift the result to 17.
                if (((property.NameEquals("Components") || property.NameEquals("QuoteComponents")) && property.Value.ValueKind == JsonValueKind.Object) ||
                    (property.NameEquals("Method") && property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() == "committed-signal-component-freshness-v3"))
                    result = Math.Max(result, 15);
                result = Math.Max(result, Version(property.Value));
                if (result == 17) return result;
            }
        }
        return result;
    }
}
