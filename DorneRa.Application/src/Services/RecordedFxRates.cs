/*
 * Keeps the latest replayed quote for each CASH contract whose symbol and currency are distinct
 * three-letter codes, and converts amounts using only those recorded quotes. OnEvent registers or
 * drops contracts and discards their quotes when the pair changes or the runtime status shows
 * trouble. Quotes are stored only for registered contracts, so every quote key has a contract,
 * which the lookup in TryConvert relies on. TryConvert takes the newest usable quote for the pair
 * in either direction.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Swiadomie historyczny kurs FX. Nigdy nie uzywa biezacego TickPrice.</summary>
public sealed class RecordedFxRates
{
    private TimeSpan _maximumAge;
    private readonly Dictionary<string, ResolvedInstrument> _contracts;
    private readonly Dictionary<string, ReplayEvent> _quotes;

    public RecordedFxRates(TimeSpan maximumAge)
    {
        _maximumAge = maximumAge;
        _contracts = new Dictionary<string, ResolvedInstrument>(StringComparer.OrdinalIgnoreCase);
        _quotes = new Dictionary<string, ReplayEvent>(StringComparer.OrdinalIgnoreCase);
    }

    public void Reset()
    {
        _contracts.Clear();
        _quotes.Clear();
    }

    public void OnEvent(ReplayEvent item)
    {
        if (item.Kind == ReplayEventKind.Instrument)
        {
            var instrument = item.Definition?.Instrument;
            if (instrument is not null)
            {
                // A redefinition with a different symbol or currency discards the old quote, which
                // priced another pair.
                if (_contracts.TryGetValue(item.InstrumentKey, out var previous) &&
                    (!string.Equals(previous.Symbol, instrument.Symbol, StringComparison.Ordinal) ||
                     !string.Equals(previous.Currency, instrument.Currency, StringComparison.Ordinal)))
                    _quotes.Remove(item.InstrumentKey);
                // A missing runtime status passes; only a status reporting IsPresent false rejects
                // the contract.
                if (string.Equals(instrument.SecurityType, "CASH", StringComparison.Ordinal) &&
                    IsCurrency(instrument.Symbol) &&
                    IsCurrency(instrument.Currency) &&
                    !instrument.Symbol.Equals(instrument.Currency, StringComparison.OrdinalIgnoreCase) &&
                    item.Definition?.RuntimeStatus is not { IsPresent: false })
                {
                    _contracts[item.InstrumentKey] = instrument;
                }
                else
                {
                    _contracts.Remove(item.InstrumentKey);
                    _quotes.Remove(item.InstrumentKey);
                }
                var status = item.Definition?.RuntimeStatus;
                // An accepted contract stays registered here but loses its quote until a new one
                // arrives.
                if (status is not null &&
                    (!status.IsSubscribed ||
                     status.IsStale ||
                     status.QuoteStatus.State is
                        InstrumentFeedStateKind.Inactive or
                        InstrumentFeedStateKind.Error or
                        InstrumentFeedStateKind.Unsupported))
                    _quotes.Remove(item.InstrumentKey);
            }
        }
        else if (item.Kind == ReplayEventKind.Quote && _contracts.ContainsKey(item.InstrumentKey))
        {
            _quotes[item.InstrumentKey] = item;
        }
    }

    public bool TryConvert(
        decimal amount,
        string from,
        string to,
        DateTimeOffset now,
        out decimal value,
        out FxConversionEvidence? evidence)
    {
        value = 0;
        evidence = null;
        // Zero or same-currency amounts pass through unchanged with no evidence.
        if (amount == 0 || from.Equals(to, StringComparison.OrdinalIgnoreCase))
        {
            value = amount;
            return true;
        }

        // Ties on availability fall back to higher Sequence, then key order, so the chosen quote
        // is deterministic.
        foreach (var pair in _quotes
                     .OrderByDescending(pair => pair.Value.AvailableAtUtc)
                     .ThenByDescending(pair => pair.Value.Sequence)
                     .ThenBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var contract = _contracts[pair.Key];
            var item = pair.Value;
            var direct = contract.Symbol.Equals(from, StringComparison.OrdinalIgnoreCase) &&
                         contract.Currency.Equals(to, StringComparison.OrdinalIgnoreCase);
            var inverse = contract.Symbol.Equals(to, StringComparison.OrdinalIgnoreCase) &&
                          contract.Currency.Equals(from, StringComparison.OrdinalIgnoreCase);
            if (!direct && !inverse) continue;
            var quote = item.Quote;
            // The quote must be available by now and fresh both when it arrived and at now. A
            // positive Bid and an Ask not below it also keep the inverse divisions off zero.
            if (quote is null || item.AvailableAtUtc > now ||
                !QuoteFreshness.Book(quote, item.AvailableAtUtc, _maximumAge) ||
                !QuoteFreshness.Book(quote, now, _maximumAge) ||
                quote.FeedState is not (null or InstrumentFeedStateKind.Live) ||
                quote.HaltState is not (TradingHaltState.NotHalted or TradingHaltState.Unknown) ||
                quote.Bid <= 0 || quote.Ask < quote.Bid) continue;
            // For EUR/USD with bid 1.10 and ask 1.12, 100 EUR gives 110 USD, and 100 USD gives
            // 100/1.12 ≈ 89.29 EUR; negative amounts use the opposite side.
            var rate = direct
                ? amount > 0 ? quote.Bid : quote.Ask
                : amount > 0 ? 1 / quote.Ask : 1 / quote.Bid;
            value = amount * rate;
            evidence = new FxConversionEvidence(
                from, to, pair.Key, item.Sequence, quote.TimestampUtc,
                item.AvailableAtUtc, quote.Bid, quote.Ask, inverse,
                item.IsContext, rate)
            {
                QuoteComponents = quote.Components
            };
            return true;
        }
        return false;
    }

    private static bool IsCurrency(string value) =>
        value.Length == 3 && value.All(char.IsAsciiLetter);
}
