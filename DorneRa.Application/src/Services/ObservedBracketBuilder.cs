/*
 * Builds a bracket order draft from an observation strategy configuration and the instrument's
 * live quote. The entry comes from the ask for a buy or the bid for a sell, and the stop and
 * target distances come from configured points or money amounts. When the instrument carries a
 * price rule, all three prices are rounded through that rule instead of the plain tick grid and
 * then checked again.
 */
namespace DorneRa.Application.Services;

using System.Globalization;
using DorneRa.Domain;

public static class ObservedBracketBuilder
{
    public static BracketDraft Build(StrategyObservationConfiguration config, InstrumentRuntimeState state, int direction, decimal quantity, DateTimeOffset time)
    {
        var quote = state?.Quote;
        if (quote == null || direction is not (1 or -1) || quantity <= 0) throw new InvalidOperationException("Missing executable instrument, quote or quantity.");
        var instrument = state!.Instrument;
        var tick = instrument.MinTick;
        decimal multiplier;
        // A stock with a blank multiplier counts as 1. Any other instrument needs a positive
        // multiplier parsed with the invariant culture.
        if (instrument.SecurityType == "STK" && string.IsNullOrWhiteSpace(instrument.Multiplier)) multiplier = 1;
        else if (!decimal.TryParse(instrument.Multiplier, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier) || multiplier <= 0)
            throw new InvalidOperationException("Missing positive contract multiplier.");
        if (tick <= 0) throw new InvalidOperationException("Missing positive minimum tick.");
        var signal = config.Signals;
        // A buy rounds the ask up to a tick multiple and a sell rounds the bid down. For example,
        // an ask of 100.03 with a tick of 0.05 gives 100.05.
        var entry = direction > 0 ? decimal.Ceiling(quote.Ask / tick) * tick : decimal.Floor(quote.Bid / tick) * tick;
        // In amount mode, the money amount is spread over quantity times multiplier. For example,
        // 500 over quantity 2 and multiplier 50 gives a distance of 5 points.
        var wholeStop = signal.ProtectionUnit == BacktestProtectionUnit.PricePoints ? signal.StopPoints : signal.StopAmount / (quantity * multiplier);
        var wholeTarget = signal.ProtectionUnit == BacktestProtectionUnit.PricePoints ? signal.TargetPoints : signal.TargetAmount / (quantity * multiplier);
        // Distances round up to whole ticks, so neither leg sits closer to the entry than
        // configured.
        var stopDistance = decimal.Ceiling(wholeStop / tick) * tick;
        var targetDistance = decimal.Ceiling(wholeTarget / tick) * tick;
        var stop = entry - direction * stopDistance;
        var target = entry + direction * targetDistance;
        var rule = instrument.PriceRule;
        if (rule != null)
        {
            if (!rule.IsValid || !rule.Exchange.Equals(instrument.Exchange, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The selected exchange has no valid IB price rule.");
            entry = direction > 0 ? rule.RoundUp(quote.Ask) : rule.RoundDown(quote.Bid);
            // Stop and target round toward the entry, which can collapse them onto or past it on
            // coarse price tiers; the check below rejects that case.
            stop = direction > 0 ? rule.RoundUp(entry - stopDistance) : rule.RoundDown(entry + stopDistance);
            target = direction > 0 ? rule.RoundDown(entry + targetDistance) : rule.RoundUp(entry - targetDistance);
            if (direction > 0 ? stop >= entry || target <= entry : stop <= entry || target >= entry)
                throw new InvalidOperationException("The IB price tiers leave no valid stop or target at these configured distances.");
        }
        return new BracketDraft
        {
            Account = config.Account, Strategy = config.StrategyLabel, Instrument = instrument,
            Direction = direction > 0 ? OrderDirection.Buy : OrderDirection.Sell, Quantity = quantity,
            EntryLimit = entry, StopPrice = stop, TargetPrice = target,
            TrailingAmount = signal.TrailingStop ? stopDistance : null,
            GoodTillUtc = time + signal.EntryTimeout
        };
    }
}
