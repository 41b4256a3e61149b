/*
 * Maps official IB API contract types to the domain ResolvedInstrument and back, and finds the
 * market rule id for a contract's routing exchange. Every public ToInstrument overload funnels
 * into one private builder, which trims and uppercases fields, fills blank exchange, currency and
 * security type with defaults, and builds a persistence key. The ContractDetails overload then
 * overlays detail-only fields through a with expression. ToContract copies an instrument's fields
 * onto a new Contract.
 */
using IBApi;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

public static class OfficialIbContractMapper
{
    // MarketRuleIds are exchange-specific: only the rule paired with the contract's routing
    // exchange is returned, never a sibling venue's rule.
    public static int? MarketRuleIdForRoutingExchange(ContractDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        string? requestedExchange = details.Contract?.Exchange?.Trim();
        if (string.IsNullOrWhiteSpace(requestedExchange))
            return null;

        // Exchanges and rule ids pair up by position. Splitting an empty string yields one empty
        // entry, so two missing lists still have equal lengths and simply never match. Example:
        // ValidExchanges "SMART,NYSE", MarketRuleIds "26,27" and exchange "nyse" return 27.
        string[] exchanges = (details.ValidExchanges ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries);
        string[] marketRules = (details.MarketRuleIds ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries);

        // Without equal lengths there is no reliable positional pairing, so nothing is returned
        // rather than a rule from the wrong venue.
        if (exchanges.Length != marketRules.Length)
            return null;

        for (int index = 0; index < exchanges.Length; index++)
        {
            // Only the first case-insensitive match is used; a later duplicate exchange entry is
            // never reached.
            if (!exchanges[index].Equals(
                requestedExchange,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A non-numeric, zero or negative rule at the matched position ends the search with
            // null instead of trying later entries.
            return int.TryParse(marketRules[index], out int marketRuleId) && marketRuleId > 0
                ? marketRuleId
                : null;
        }

        return null;
    }

    public static ResolvedInstrument ToInstrument(ContractDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);
        // These callbacks carry no tick size, so zero is passed as MinTick.
        return ToInstrument(
            description.Contract,
            description.Contract.Description,
            0m);
    }

    /// <summary>The contract of an order, execution or position callback; it carries no tick size.</summary>
    public static ResolvedInstrument ToInstrument(Contract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        return ToInstrument(contract, contract.Description, 0m);
    }

    public static ResolvedInstrument ToInstrument(ContractDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        // The builder leaves ContractMonth and RealExpirationDate empty and this overlay fills
        // them. ContractMonth and expiration are uppercased, while hours and time zone keep their
        // case.
        return ToInstrument(
            details.Contract,
            details.LongName,
            StableNumerics.ToDecimal(details.MinTick),
            details.Industry,
            details.Category,
            details.Subcategory) with
        {
            ContractMonth = Normalize(details.ContractMonth, string.Empty),
            RealExpirationDate = Normalize(details.RealExpirationDate, string.Empty),
            TimeZoneId = NormalizeText(details.TimeZoneId),
            TradingHours = NormalizeText(details.TradingHours),
            LiquidHours = NormalizeText(details.LiquidHours),
        };
    }

    public static Contract ToContract(ResolvedInstrument instrument)
    {
        ArgumentNullException.ThrowIfNull(instrument);
        return new Contract
        {
            ConId = instrument.ConId,
            Symbol = instrument.Symbol,
            SecType = instrument.SecurityType,
            Exchange = instrument.Exchange,
            PrimaryExch = instrument.PrimaryExchange,
            Currency = instrument.Currency,
            LocalSymbol = instrument.LocalSymbol,
            TradingClass = instrument.TradingClass,
            Multiplier = instrument.Multiplier,
            LastTradeDateOrContractMonth =
                instrument.LastTradeDateOrContractMonth,
        };
    }

    private static ResolvedInstrument ToInstrument(
        Contract contract,
        string longName,
        decimal minTick,
        string? industry = null,
        string? category = null,
        string? subcategory = null)
    {
        // Blank values become empty strings, except exchange, currency and security type, which
        // default to SMART, USD and STK. The display symbol prefers the local symbol.
        string symbol = Normalize(contract.Symbol);
        string localSymbol = Normalize(contract.LocalSymbol);
        string displaySymbol = localSymbol.Length > 0 ? localSymbol : symbol;
        string exchange = Normalize(contract.Exchange, "SMART");
        string primaryExchange = Normalize(contract.PrimaryExch);
        string currency = Normalize(contract.Currency, "USD");
        string securityType = Normalize(contract.SecType, "STK");

        return new ResolvedInstrument
        {
            PersistenceKey = BuildPersistenceKey(
                contract.ConId, securityType, displaySymbol,
                exchange, currency, primaryExchange),
            ConId = contract.ConId,
            Symbol = symbol,
            DisplaySymbol = displaySymbol,
            LocalSymbol = localSymbol,
            TradingClass = Normalize(contract.TradingClass),
            SecurityType = securityType,
            Exchange = exchange,
            PrimaryExchange = primaryExchange,
            Currency = currency,
            Multiplier = Normalize(contract.Multiplier),
            LastTradeDateOrContractMonth =
                Normalize(contract.LastTradeDateOrContractMonth),
            ContractMonth = string.Empty,
            RealExpirationDate = string.Empty,
            MinTick = minTick,
            LongName = Normalize(longName),
            Industry = Normalize(industry),
            Category = Normalize(category),
            Subcategory = Normalize(subcategory),
        };
    }

    private static string BuildPersistenceKey(
        int conId,
        string securityType,
        string displaySymbol,
        string exchange,
        string currency,
        string primaryExchange)
    {
        // Without a positive contract id the key is built from the normalized fields. Example:
        // STK, AAPL, SMART, USD and an empty primary exchange give "STK:AAPL:SMART:USD", because
        // only the trailing colon is trimmed. An empty field in the middle still leaves "::". A
        // positive id such as 1234 gives "IB:1234", whatever the other fields hold.
        if (conId <= 0)
        {
            return $"{securityType}:{displaySymbol}:{exchange}:{currency}:{primaryExchange}"
                .Trim(':')
                .ToUpperInvariant();
        }

        return $"IB:{conId}";
    }

    /// <summary>
    /// Null or whitespace returns the fallback unchanged. Any other value is trimmed and uppercased
    /// with the invariant culture.
    /// </summary>
    private static string Normalize(string? value, string fallback = "")
        => string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim().ToUpperInvariant();

    // Free-form descriptions (hours/timezone): preserve case, only trim — never uppercase.
    private static string NormalizeText(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
