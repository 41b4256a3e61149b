/*
 * Normalizes profile names, fingerprints settings, labels the observation method, captures
 * settings from a live configuration and validates stored profiles. Capture fills in a default
 * rules version, and Sha256 hashes the serialized settings. Validate(profile) combines Name,
 * Validate(settings) and Sha256, so changing any of these changes which stored profiles pass.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class StrategyProfileContract
{
    public static string Name(string name)
    {
        // Null becomes empty and is rejected. Trimming runs before the length check, so "  " fails
        // and " Alpha " returns "Alpha".
        var n = (name ?? "").Trim().Normalize(NormalizationForm.FormC);
        if (n.Length is < 1 or > 80 || n.Any(char.IsControl))
            throw new ArgumentException("Use a profile name of 1–80 characters without control characters.");
        return n;
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over default System.Text.Json output, so any change to property
    /// names, order or values changes the fingerprint.
    /// </summary>
    public static string Sha256(StrategyProfileSettings settings)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(settings)));

    /// <summary>
    /// Label depends only on the strategy type; the Combined strategy gets its own method.
    /// </summary>
    public static string Method(StrategyProfileSettings settings)
        => settings.Signals.Strategy == BacktestStrategy.Combined
            ? "committed-combined-account-priority-v4"
            : "committed-signal-component-freshness-v3";

    /// <summary>
    /// A null RulesVersion becomes autotrade-selection-v1, the only non-null version Validate
    /// accepts.
    /// </summary>
    public static StrategyProfileSettings Capture(StrategyObservationConfiguration configuration) => new(
        configuration.StrategyLabel,
        configuration.Signals with
        {
            AutoTrade = configuration.Signals.AutoTrade with
            { RulesVersion = configuration.Signals.AutoTrade.RulesVersion ?? "autotrade-selection-v1" }
        },
        configuration.Risk)
    { CombinedLabels = configuration.CombinedLabels };

    public static void Validate(StrategyProfile profile)
    {
        // The name must already be normalized, so a stored " Alpha" fails because Name returns
        // "Alpha".
        if (profile.Id == Guid.Empty || profile.Name != Name(profile.Name)
            || profile.Revision <= 0 || profile.UpdatedUtc == default || profile.Settings is null)
            throw new InvalidDataException("Invalid strategy profile identity or revision.");
        Validate(profile.Settings);
        // Runs after settings validation, so only structurally valid settings reach the
        // fingerprint comparison.
        if (profile.SettingsSha256 != Sha256(profile.Settings))
            throw new InvalidDataException("Strategy profile settings differ from their fingerprint.");
    }

    public static void Validate(StrategyProfileSettings settings)
    {
        // Keys are compared case-insensitively, so "ES" and "es" together count as a duplicate.
        // Currency must be exactly three ASCII capitals, such as "USD".
        if (settings?.Signals is not { } signals || settings.Risk is not { } risk
            || signals.AutoTrade is null
            || signals.AutoTrade.EnabledInstrumentKeys is null
            || signals.AutoTrade.EnabledInstrumentKeys.Length > 2_000
            || signals.AutoTrade.EnabledInstrumentKeys.Any(k => string.IsNullOrWhiteSpace(k) || k.Length > 160)
            || signals.AutoTrade.EnabledInstrumentKeys.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != signals.AutoTrade.EnabledInstrumentKeys.Length
            || string.IsNullOrWhiteSpace(risk.Currency) || risk.Currency.Length != 3
            || risk.Currency.Any(c => c is < 'A' or > 'Z') || risk.MaxOrderNotional <= 0
            || risk.MaxAccountGrossNotional <= 0 || risk.MaxStopRisk <= 0
            || risk.MaxAccountStopRisk is <= 0 || risk.MaxDailyLoss <= 0
            || risk.MinimumAvailableFunds < 0 || risk.MaxPositionSlots is < 1 or > 1_000
            || risk.EstimatedFeePerUnitPerSide < 0 || risk.MaxEntryDistancePercent <= 0
            || risk.MaxQuoteAge <= TimeSpan.Zero || risk.MaxAccountAge <= TimeSpan.Zero)
            throw new ArgumentException("Invalid strategy profile settings or risk limits.");
        // A null version passes here, and any other value must match exactly.
        if (signals.AutoTrade.RulesVersion is { } r && r != "autotrade-selection-v1")
            throw new ArgumentException("Unsupported AutoTrade rule version; no numeric/legacy substitution is allowed.");
        // Builds and discards an engine with a fixed validation identity, so any checks in its
        // constructor also apply to the settings.
        _ = new StrategyObservationEngine(settings.Bind("profile-validation",
            new BrokerConnectionIdentity("validation", 1, 0, DateTimeOffset.UnixEpoch)), Method(settings), null);
    }
}
