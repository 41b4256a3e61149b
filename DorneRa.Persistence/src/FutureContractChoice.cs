namespace DorneRa.Persistence;

using DorneRa.Domain;

/// <summary>A reviewed resolved-contract request per retained legacy row. No broker request is made.</summary>
public sealed record LegacyFutureContractRequest(string SourceSha256, LegacyContractPresetRow Source, ResolvedInstrument Seed);

/// <summary>A user-reviewed contract identity; it is evidence, never an order or a future subscription.</summary>
public sealed record LegacyFutureContractChoice(string SourceSha256, int Row, LegacyFutureChoiceMethod Method, ResolvedInstrument Instrument, DateTimeOffset ChosenAtUtc);

/// <summary>Rules that bind a user's future choice to the legacy row it resolves.</summary>
public static class LegacyFutureContractChoices
{
    /// <summary>A legacy contract month: yyyyMM or yyyyMMdd of a real date.</summary>
    public static bool ValidExpiry(string expiry) =>
        System.DateTime.TryParseExact(expiry.Length == 6 ? expiry + "01" : expiry, "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
        && expiry.Length is 6 or 8;

    /// <summary>The identity of a legacy seed (no broker id yet): its type, symbol, venue, currency and month.</summary>
    public static string LookupKey(ResolvedInstrument instrument) =>
        string.Join(':', "LEGACY", instrument.SecurityType, instrument.Symbol, instrument.Exchange, instrument.Currency, instrument.LastTradeDateOrContractMonth)
            .ToUpperInvariant();

    /// <summary>
    /// The choice must belong to this source row and name a broker future of the same symbol and
    /// currency; an exact-expiry choice must also keep the row's month and exchange.
    /// </summary>
    public static void Validate(LegacyFutureContractRequest request, LegacyFutureContractChoice choice)
    {
        var seed = request.Seed;
        var chosen = choice.Instrument;
        if (choice.SourceSha256 != request.SourceSha256 || choice.Row != request.Source.RowNumber)
            throw new ArgumentException("This future choice belongs to another source row.");
        if (!Enum.IsDefined(choice.Method) || choice.ChosenAtUtc == default)
            throw new ArgumentException("The future choice is incomplete.");
        if (chosen.ConId <= 0 || !chosen.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase) ||
            !chosen.Symbol.Equals(seed.Symbol, StringComparison.OrdinalIgnoreCase) ||
            !chosen.Currency.Equals(seed.Currency, StringComparison.OrdinalIgnoreCase) ||
            !ValidExpiry(chosen.LastTradeDateOrContractMonth))
            throw new ArgumentException("The chosen contract is not a broker future of this symbol and currency.");
        if (choice.Method == LegacyFutureChoiceMethod.ExactExpiry &&
            (seed.LastTradeDateOrContractMonth.Length == 0 ||
             !chosen.LastTradeDateOrContractMonth.StartsWith(seed.LastTradeDateOrContractMonth, StringComparison.Ordinal) ||
             !chosen.Exchange.Equals(seed.Exchange, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("The chosen contract does not have the row's expiry and exchange.");
    }
}
