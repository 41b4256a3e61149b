using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The AutoTrade FR / US selection at one instant. The market reference (the EUR future's last,
/// open and relative strength against the USD future) gives the direction (last at or above open
/// is long) and the currency market (EUR when relative strength agrees with the direction, else
/// USD); each stock is then checked against the legacy filters and the admissible ones are ranked
/// by relative strength in that direction.
/// </summary>
public sealed class AutoTradeSelection
{
    /// <summary>The liquidity constraints; every comparison is strict.</summary>
    public sealed record Thresholds(
        decimal LastCompletedMinuteVolumeMultiplier,
        decimal MinimumMeanPositiveBarNotionalMultiplier,
        decimal MaximumMeanPositiveBarIntervalSeconds);

    /// <summary>
    /// A position must stay under four times the last completed minute's volume, one mean
    /// positive bar must trade more than the budget, and positive bars must come on average less
    /// than thirty seconds apart.
    /// </summary>
    public static Thresholds RuleThresholds { get; } = new(4m, 1m, 30m);

    private readonly AutoTradeConfiguration _config;
    private readonly TimeZoneInfo _zone;

    public AutoTradeSelection(AutoTradeConfiguration configuration, string timeZoneId)
    {
        _config = configuration;
        _zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
    }

    public AutoTradeDecision Evaluate(long sequence, DateTimeOffset availableAtUtc, decimal? marketRelativeStrength,
        decimal? marketLast, decimal? marketOpen, IReadOnlyList<AutoTradeCandidateInput> inputs, AutoTradeGate gate)
    {
        var decision = new AutoTradeDecision
        {
            Sequence = sequence,
            AvailableAtUtc = availableAtUtc,
            MarketRelativeStrength = marketRelativeStrength,
            MarketLast = marketLast,
            MarketOpen = marketOpen
        };
        var signal = marketLast > 0m && marketOpen > 0m && marketRelativeStrength is not null and not 0m;
        if (signal)
        {
            var direction = marketLast >= marketOpen ? 1 : -1;
            var currency = marketRelativeStrength > 0m == direction > 0 ? "EUR" : "USD";
            // Admissible candidates come first, strongest relative strength in the direction
            // first; ties keep symbol order.
            var candidates = inputs.Select(input => new AutoTradeCandidate(input, Exclusions(input, direction, currency)))
                .OrderBy(candidate => candidate.Exclusions.Count == 0 ? 0 : 1)
                .ThenByDescending(candidate => candidate.Input.RelativeStrength * direction ?? decimal.MinValue)
                .ThenBy(candidate => candidate.Input.Instrument.DisplaySymbol, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            decision = decision with { Direction = direction, Currency = currency, Candidates = candidates };
        }
        var reason = !gate.TradingEnabled ? AutoTradeDecisionReason.TradingDisabled
            : !gate.StrategyEnabled ? AutoTradeDecisionReason.StrategyDisabled
            : !signal ? AutoTradeDecisionReason.MissingMarketSignal
            : !InEntryWindow(decision.Currency, availableAtUtc) ? AutoTradeDecisionReason.OutsideTradingHours
            : gate.DailyLossHit ? AutoTradeDecisionReason.DailyLossHit
            : !gate.RiskValuationAvailable ? AutoTradeDecisionReason.RiskUnavailable
            : decision.Candidates.Any(candidate => candidate.Exclusions.Count == 0) ? AutoTradeDecisionReason.Candidate
            // Stocks held back by nothing but an occupied slot mean no slot is free.
            : decision.Candidates.Any(candidate => candidate.Exclusions.SequenceEqual([AutoTradeExclusion.Occupied]))
                ? AutoTradeDecisionReason.NoFreeSlot
            : AutoTradeDecisionReason.NoCandidate;
        if (reason != AutoTradeDecisionReason.Candidate) return decision with { Reason = reason };
        var selected = decision.Candidates[0].Input;
        return decision with { Reason = reason, CandidateKey = selected.Instrument.StableKey, Quantity = Quantity(_config, selected) };
    }

    /// <summary>The entry window of the chosen market in the trading zone, start included, end excluded.</summary>
    private bool InEntryWindow(string currency, DateTimeOffset nowUtc)
    {
        var local = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, _zone).DateTime);
        return currency == "EUR"
            ? local >= _config.EuroEntryStart && local < _config.EuroEntryEnd
            : local >= _config.DollarEntryStart && local < _config.DollarEntryEnd;
    }

    /// <summary>Whole shares for the native notional, for example 1,000 at 30 gives 33.</summary>
    internal static decimal Quantity(AutoTradeConfiguration configuration, AutoTradeCandidateInput input) =>
        input.LastPrice > 0m ? decimal.Floor(configuration.NativePositionNotional / input.LastPrice) : 0m;

    private IReadOnlyList<AutoTradeExclusion> Exclusions(AutoTradeCandidateInput input, int direction, string currency)
    {
        var reasons = new List<AutoTradeExclusion>();
        var budget = _config.NativePositionNotional;
        var thresholds = RuleThresholds;
        var liquidity = input.Liquidity;
        var groupDirection = direction > 0 ? AutoTradeGroupDirection.Up : AutoTradeGroupDirection.Down;
        if (!input.Enabled) reasons.Add(AutoTradeExclusion.Disabled);
        if (!input.Instrument.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)) reasons.Add(AutoTradeExclusion.WrongMarket);
        if (!input.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase)) reasons.Add(AutoTradeExclusion.NotStock);
        if (!input.Fresh) reasons.Add(AutoTradeExclusion.StaleQuote);
        if (!input.NotHalted) reasons.Add(AutoTradeExclusion.HaltedOrUnknown);
        if (input.Occupied) reasons.Add(AutoTradeExclusion.Occupied);
        // A known zero minute fails the minute volume even when the bar statistics are missing.
        if (liquidity.MeanPositiveBarVolume is null || liquidity.MeanPositiveBarIntervalSeconds is not > 0m ||
            liquidity.LastCompletedMinuteVolume is null || input.LastPrice <= 0m)
        {
            reasons.Add(AutoTradeExclusion.MissingLiquidity);
            if (liquidity.LastCompletedMinuteVolume == 0m) reasons.Add(AutoTradeExclusion.InsufficientMinuteVolume);
        }
        else
        {
            if (liquidity.MeanPositiveBarIntervalSeconds >= thresholds.MaximumMeanPositiveBarIntervalSeconds)
                reasons.Add(AutoTradeExclusion.InfrequentBars);
            if (liquidity.LastCompletedMinuteVolume * thresholds.LastCompletedMinuteVolumeMultiplier <= budget / input.LastPrice)
                reasons.Add(AutoTradeExclusion.InsufficientMinuteVolume);
            if (liquidity.MeanPositiveBarVolume * input.LastPrice <= budget * thresholds.MinimumMeanPositiveBarNotionalMultiplier)
                reasons.Add(AutoTradeExclusion.InsufficientBarVolume);
        }
        if (input.IndustryDirection != groupDirection) reasons.Add(AutoTradeExclusion.IndustryDirection);
        if (input.ActivityDirection != groupDirection) reasons.Add(AutoTradeExclusion.ActivityDirection);
        if (input.RelativeStrength is not { } strength) reasons.Add(AutoTradeExclusion.MissingRelativeStrength);
        else if (Math.Sign(strength) != direction) reasons.Add(AutoTradeExclusion.WrongRelativeDirection);
        if (!(direction > 0 ? input.RecentHigh : input.RecentLow)) reasons.Add(AutoTradeExclusion.NoRecentExtreme);
        // A short needs a positive shortable-share count or, with no count at all, a shortable
        // indicator above 2.5, as in the market scan.
        if (direction < 0 && input.ShortableShares is not > 0 && (input.ShortableShares is not null || input.Shortable is not > 2.5m))
            reasons.Add(AutoTradeExclusion.ShortUnavailable);
        if (Quantity(_config, input) <= 0m) reasons.Add(AutoTradeExclusion.InvalidQuantity);
        return reasons;
    }
}

/// <summary>
/// Directions of the stock industries and of the activities within them, per currency market,
/// from the mean change of their scan rows: up, down, neutral at zero, unavailable when no row has
/// a change.
/// </summary>
public static class AutoTradeGroupRanking
{
    public static IReadOnlyList<AutoTradeGroup> Build(IReadOnlyList<MarketScanRow> rows)
    {
        var stocks = rows.Where(row => row.State.Instrument.SecurityType.Equals("STK", StringComparison.OrdinalIgnoreCase)).ToArray();
        var industries = stocks.GroupBy(row => (Currency: row.State.Instrument.Currency.ToUpperInvariant(), Industry: row.Classification.Industry.Trim(), Activity: ""));
        var activities = stocks.GroupBy(row => (Currency: row.State.Instrument.Currency.ToUpperInvariant(), Industry: row.Classification.Industry.Trim(), Activity: row.Classification.Activity.Trim()));
        return industries.Concat(activities)
            .Select(group => new AutoTradeGroup(group.Key.Currency, group.Key.Industry, group.Key.Activity, Direction(group)))
            .ToArray();
    }

    private static AutoTradeGroupDirection Direction(IEnumerable<MarketScanRow> rows)
    {
        var changes = rows.Where(row => row.ChangePercent is not null).Select(row => row.ChangePercent!.Value).ToArray();
        if (changes.Length == 0) return AutoTradeGroupDirection.Unavailable;
        var mean = changes.Average();
        return mean > 0m ? AutoTradeGroupDirection.Up : mean < 0m ? AutoTradeGroupDirection.Down : AutoTradeGroupDirection.Neutral;
    }
}
