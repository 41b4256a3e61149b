/*
 * Models an exchange price grid as tiers sorted by ascending LowEdge, each with its own tick
 * increment. Alignment checks and rounding first locate the tier that contains a price by scanning
 * from the highest tier down, then work relative to that tier's floor. Every operation requires
 * the rule to pass IsValid and the price to be positive. ContractPriceGrid checks a price against
 * an instrument's rule, falling back to the plain MinTick when the instrument has no rule.
 */
namespace DorneRa.Domain;

/// <summary>
/// A price bucket of an Interactive Brokers market-rule edge
/// (inclusive bucket floor and valid tick increment).
/// </summary>
public sealed record ContractPriceIncrement(decimal LowEdge, decimal Increment);

/// <summary>
/// Exchange-published price grid for an instrument.
/// </summary>
public sealed record ContractPriceRule(
    int Id,
    string Exchange,
    IReadOnlyList<ContractPriceIncrement> Increments)
{
    /// <summary>
    /// The first tier must start at or below zero so that every positive price falls in some tier.
    /// Increments must be positive, and floors must strictly increase.
    /// </summary>
    public bool IsValid =>
        Id > 0 &&
        !string.IsNullOrWhiteSpace(Exchange) &&
        Increments is { Count: > 0 } &&
        Increments[0].LowEdge <= 0m &&
        Increments.All(tier => tier.Increment > 0m) &&
        Increments.Zip(Increments.Skip(1)).All(pair => pair.First.LowEdge < pair.Second.LowEdge);

    /// <summary>
    /// Compares Increments element by element, so two rules holding separate but equal lists are
    /// equal.
    /// </summary>
    public bool Equals(ContractPriceRule? other) =>
        other is not null &&
        (ReferenceEquals(this, other) ||
         Id == other.Id &&
         string.Equals(Exchange, other.Exchange, StringComparison.Ordinal) &&
         (ReferenceEquals(Increments, other.Increments) ||
          Increments is not null && other.Increments is not null && Increments.SequenceEqual(other.Increments)));

    /// <summary>
    /// Hashes each tier in order, which keeps the hash consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Exchange, StringComparer.Ordinal);
        if (Increments is not null)
        {
            foreach (var tier in Increments)
            {
                hash.Add(tier);
            }
        }
        return hash.ToHashCode();
    }

    public bool IsAligned(decimal price)
    {
        if (!IsValid || price <= 0m)
        {
            return false;
        }
        var tier = TierAt(price);
        // For a tier (0, 0.25), a price of 10.5 gives 10.5 % 0.25 = 0, so it is aligned. A price
        // of 10.6 leaves 0.1 and is not aligned.
        return (price - tier.LowEdge) % tier.Increment == 0m;
    }

    public decimal RoundUp(decimal price)
    {
        if (!IsValid || price <= 0m)
        {
            throw new InvalidOperationException("The IB market price rule is unavailable or invalid.");
        }
        var tierIndex = TierIndexAt(price);
        var tier = Increments[tierIndex];
        // With tiers (0, 0.03) and (1, 0.05), a price of 0.995 rounds to 0 + ceiling(33.17) × 0.03
        // = 1.02. That overshoots the next floor, so 1.00 is returned instead.
        var rounded = tier.LowEdge + decimal.Ceiling((price - tier.LowEdge) / tier.Increment) * tier.Increment;
        return tierIndex + 1 < Increments.Count && rounded >= Increments[tierIndex + 1].LowEdge
            ? Increments[tierIndex + 1].LowEdge
            : rounded;
    }

    public decimal RoundDown(decimal price)
    {
        if (!IsValid || price <= 0m)
        {
            throw new InvalidOperationException("The IB market price rule is unavailable or invalid.");
        }
        var tier = TierAt(price);
        // The result is never below tier.LowEdge, because the price is at or above the floor of
        // its own tier. For example, tier (1, 0.05) and price 1.07 give 1 + floor(1.4) × 0.05 =
        // 1.05.
        return tier.LowEdge + decimal.Floor((price - tier.LowEdge) / tier.Increment) * tier.Increment;
    }

    private ContractPriceIncrement TierAt(decimal price) => Increments[TierIndexAt(price)];

    /// <summary>
    /// Returns the highest tier whose floor is at or below the price. Index 0 is the fallback,
    /// covering everything below the second tier's floor.
    /// </summary>
    private int TierIndexAt(decimal price)
    {
        for (var index = Increments.Count - 1; index > 0; index--)
        {
            if (price >= Increments[index].LowEdge)
            {
                return index;
            }
        }
        return 0;
    }
}

public static class ContractPriceGrid
{
    public static bool IsAligned(ResolvedInstrument instrument, decimal price)
    {
        if (instrument.MinTick <= 0m || price <= 0m)
        {
            return false;
        }
        var rule = instrument.PriceRule;
        // When a rule exists, it must be valid and its exchange must match the instrument's
        // exchange ignoring case. Otherwise alignment is just divisibility by MinTick.
        return rule is not null
            ? rule.IsValid &&
              string.Equals(rule.Exchange, instrument.Exchange, StringComparison.OrdinalIgnoreCase) &&
              rule.IsAligned(price)
            : price % instrument.MinTick == 0m;
    }

    public static bool HasSameRule(ResolvedInstrument left, ResolvedInstrument right)
    {
        if (left.PriceRule is null || right.PriceRule is null)
        {
            // Two instruments without rules count as having the same rule. If only one has a rule,
            // they differ.
            return left.PriceRule is null && right.PriceRule is null;
        }
        // Unlike Equals, this requires both rules to be valid and compares exchanges ignoring
        // case.
        return left.PriceRule.IsValid &&
               right.PriceRule.IsValid &&
               left.PriceRule.Id == right.PriceRule.Id &&
               string.Equals(left.PriceRule.Exchange, right.PriceRule.Exchange, StringComparison.OrdinalIgnoreCase) &&
               left.PriceRule.Increments.SequenceEqual(right.PriceRule.Increments);
    }
}
