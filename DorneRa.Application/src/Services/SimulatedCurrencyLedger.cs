/*
 * Simulates a multi-currency cash account. Book accumulates cash, realized gross and fees per
 * currency, and the account currency starts with the initial cash. Value and NetSince convert
 * those native figures into the account currency through recorded FX rates. A failed conversion
 * makes the affected result null.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class SimulatedCurrencyLedger
{
    private readonly string _accountCurrency;
    private readonly decimal _initialCash;
    private readonly RecordedFxRates _rates;
    /// <summary>
    /// Keyed case-insensitively, so differently cased codes share one balance.
    /// </summary>
    private readonly Dictionary<string, Balance> _balances = new(StringComparer.OrdinalIgnoreCase);

    public SimulatedCurrencyLedger(string accountCurrency, decimal initialCash, RecordedFxRates rates)
    {
        _accountCurrency = accountCurrency;
        _initialCash = initialCash;
        _rates = rates;
        Reset();
    }

    public void Reset()
    {
        // Reset drops every other currency and restores the account currency to the initial cash
        // with zero realized and fees.
        _balances.Clear();
        _balances[_accountCurrency] = new Balance { Cash = _initialCash };
    }

    /// <summary>
    /// An unseen currency starts at zero. Cash is reduced by the fee, and the fee is also tallied
    /// separately.
    /// </summary>
    public void Book(string currency, decimal cashChange, decimal realizedGross, decimal fee)
    {
        if (!_balances.TryGetValue(currency, out var balance))
        {
            _balances[currency] = balance = new Balance();
        }

        balance.Cash += cashChange - fee;
        balance.RealizedGross += realizedGross;
        balance.Fees += fee;
    }

    /// <summary>
    /// Per-currency realized net after fees, meant as the baseline for NetSince.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> CaptureRealizedNet() =>
        _balances.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.RealizedGross - pair.Value.Fees,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sums the realized-net change since the baseline, taking a currency missing from the baseline
    /// as zero. Returns null as soon as any currency fails to convert.
    /// </summary>
    public decimal? NetSince(IReadOnlyDictionary<string, decimal> baseline, DateTimeOffset now)
    {
        var net = 0m;
        foreach (var (currency, balance) in _balances)
        {
            var change = balance.RealizedGross - balance.Fees - baseline.GetValueOrDefault(currency);
            if (!_rates.TryConvert(change, currency, _accountCurrency, now, out var converted, out _))
            {
                return null;
            }

            net += converted;
        }

        return net;
    }

    public SimulatedAccountValuation Value(DateTimeOffset now, string? positionCurrency, decimal unrealized, decimal assetValue, bool markFresh)
    {
        // Wraps a single native mark in one snapshot with blank identifiers and zero quantities,
        // or in none when no currency is given.
        IReadOnlyList<SimulatedPositionSnapshot> positions = positionCurrency is not null
            ? [new SimulatedPositionSnapshot("", "", positionCurrency, "", 0m, 0m, 0m, 0m, unrealized, assetValue, null, null, markFresh)]
            : [];
        return Value(now, positions);
    }

    public SimulatedAccountValuation Value(DateTimeOffset now, IReadOnlyList<SimulatedPositionSnapshot> positions)
    {
        var currencies = new List<SimulatedCurrencyBalance>();
        var issues = new HashSet<string>(StringComparer.Ordinal);
        // These totals are nullable on purpose: once any conversion yields null, the lifted
        // arithmetic keeps the total null.
        decimal? total = 0m;
        decimal? realized = 0m;
        decimal? fees = 0m;

        foreach (var (currency, balance) in _balances.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var held = positions
                .Where(position => currency.Equals(position.Currency, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var assetValue = held.Sum(position => position.NativeAssetValue);
            var unrealized = held.Sum(position => position.NativeUnrealized);
            var converted = Convert(balance.Cash + assetValue, currency, now, issues, out var evidence);
            // A stale mark in any held position voids this currency's converted value, and so the
            // account total.
            if (held.Any(position => !position.MarkFresh))
            {
                converted = null;
                issues.Add("Position mark unavailable or stale: " + currency + ".");
            }

            total += converted;
            realized += Convert(balance.RealizedGross - balance.Fees, currency, now, issues, out _);
            // The negated fee is converted and then subtracted, so the total collects converted
            // fees as a positive amount.
            fees -= Convert(-balance.Fees, currency, now, issues, out _);
            currencies.Add(new SimulatedCurrencyBalance(currency, balance.Cash, balance.RealizedGross, balance.Fees, unrealized, assetValue, converted, evidence));
        }

        // Unrealized is what is left of the total after initial cash and realized: with initial
        // 1000, total 1050 and realized 30 it is 20.
        return new SimulatedAccountValuation(
            now,
            _accountCurrency,
            total,
            realized,
            total - _initialCash - realized,
            fees,
            currencies,
            issues.Order(StringComparer.Ordinal).ToArray());
    }

    private decimal? Convert(decimal amount, string currency, DateTimeOffset now, HashSet<string> issues, out FxConversionEvidence evidence)
    {
        if (_rates.TryConvert(amount, currency, _accountCurrency, now, out var converted, out evidence))
        {
            return converted;
        }

        // The issue set keeps one message per currency, however many conversions fail for it.
        issues.Add($"Missing or stale recorded FX rate: {currency} → {_accountCurrency}.");
        return null;
    }

    private sealed class Balance
    {
        public decimal Cash;
        public decimal RealizedGross;
        public decimal Fees;
    }
}
