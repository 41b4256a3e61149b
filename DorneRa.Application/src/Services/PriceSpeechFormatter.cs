/*
 * Turns an instrument's latest quote into a short French phrase for speech. Format picks the value
 * to speak, either the last price or the change in points or percent against the previous close,
 * then adds the optional symbol and unit around the number from FormatDecimal. FormatDecimal
 * splits the value into sign, integer and rounded fraction. FormatInteger spells integers by
 * breaking them into milliards, millions, thousands and a remainder below a thousand, which the
 * private helpers spell down to single words.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class PriceSpeechFormatter
{
    public string Format(InstrumentRuntimeState state)
    {
        var voice = state.Preferences.Audio.Voice;
        if (state.Quote is null) return string.Empty;
        // A missing or non-positive previous close sends a delta mode to the default arm, and the
        // check below then returns an empty phrase. Example: last 105 against a close of 100 gives
        // 5 in points and 5 in percent.
        var value = voice.ValueMode switch
        {
            QuoteVoiceValueMode.DeltaPoints when state.Quote.PreviousClose is > 0m => state.Quote.Last - state.Quote.PreviousClose.Value,
            QuoteVoiceValueMode.DeltaPercent when state.Quote.PreviousClose is > 0m => (state.Quote.Last - state.Quote.PreviousClose.Value) / state.Quote.PreviousClose.Value * 100m,
            _ => state.Quote.Last
        };
        if (state.Quote.PreviousClose is not > 0m && voice.ValueMode != QuoteVoiceValueMode.Last)
            return string.Empty;
        var parts = new List<string>();
        if (voice.IncludeInstrumentName && !string.IsNullOrWhiteSpace(state.Instrument.DisplaySymbol))
            parts.Add(state.Instrument.DisplaySymbol);
        // Settings are clamped, not rejected: fraction digits to 0–3, which is the range
        // FormatDecimal accepts, and dropped integer digits to 0–5.
        parts.Add(FormatDecimal(value,
            Math.Clamp(voice.FractionDigitsToSpeak, 0, 3),
            Math.Clamp(voice.IntegerDigitsToDrop, 0, 5)));
        if (voice.IncludeUnit)
        {
            // Delta modes speak their own unit, while Last speaks the currency, and an
            // unrecognised currency is spoken as points.
            var unit = voice.ValueMode switch
            {
                QuoteVoiceValueMode.DeltaPoints => "points",
                QuoteVoiceValueMode.DeltaPercent => "pour cent",
                _ => ResolveUnit(state.Instrument.Currency)
            };
            if (!string.IsNullOrWhiteSpace(unit)) parts.Add(unit);
        }
        // Blank parts are skipped, so a missing symbol or unit adds no stray space.
        return string.Join(' ', parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Formats a decimal as spoken French. The fraction is read as a number
    /// after its leading zeros; leading integer digits can be dropped.
    /// </summary>
    public static string FormatDecimal(decimal value, int fractionDigits, int integerDigitsToDrop = 0)
    {
        if (fractionDigits < 0 || fractionDigits > 3)
            throw new ArgumentOutOfRangeException(nameof(fractionDigits));
        var prefix = value < 0 ? "moins " : string.Empty;
        value = Math.Abs(value);
        var integer = decimal.ToInt64(decimal.Truncate(value));
        var integerText = FormatInteger(ApplyIntegerDrop(integer, integerDigitsToDrop));
        if (fractionDigits == 0) return prefix + integerText;
        var scale = StableNumerics.ToDecimal(Math.Pow(10, fractionDigits));
        // The fraction is rounded half away from zero to the requested digits. Example: -1.05 with
        // two digits gives integer 1, fraction 5 and one padding zero, spoken as moins un virgule
        // zéro cinq.
        var fraction = (int)Math.Round((value - decimal.Truncate(value)) * scale,
            MidpointRounding.AwayFromZero);
        if (fraction == 0) return prefix + integerText;
        // Rounding can carry into the integer: 2.996 with two digits rounds the fraction to 100,
        // so the integer becomes 3, leading digits are dropped again from it, and only trois is
        // spoken.
        if (fraction >= (int)scale)
        {
            integerText = FormatInteger(ApplyIntegerDrop(integer + 1, integerDigitsToDrop));
            fraction = 0;
        }
        if (fraction == 0) return prefix + integerText;
        var zeros = string.Concat(Enumerable.Repeat("zéro ",
            fractionDigits - fraction.ToString(CultureInfo.InvariantCulture).Length));
        return $"{prefix}{integerText} virgule {zeros}{FormatInteger(fraction)}";
    }

    public static string FormatInteger(long value)
    {
        if (value == 0) return "zéro";
        if (value < 0) return "moins " + FormatInteger(Math.Abs(value));
        var parts = new List<string>();
        if (value >= 1_000_000_000)
        {
            var amount = value / 1_000_000_000;
            parts.Add(FormatInteger(amount) + " milliard" + (amount > 1 ? "s" : string.Empty));
            value %= 1_000_000_000;
        }
        if (value >= 1_000_000)
        {
            var amount = value / 1_000_000;
            parts.Add(FormatInteger(amount) + " million" + (amount > 1 ? "s" : string.Empty));
            value %= 1_000_000;
        }
        if (value >= 1_000)
        {
            var amount = value / 1_000;
            // Mille stands alone for one thousand, while milliard and million keep un and take an
            // s from two upward: 2 000 000 is deux millions.
            parts.Add(amount == 1 ? "mille" : FormatInteger(amount) + " mille");
            value %= 1_000;
        }
        if (value > 0) parts.Add(FormatBelowThousand((int)value));
        return string.Join(' ', parts);
    }

    private static string FormatBelowThousand(int value)
    {
        if (value < 100) return FormatBelowHundred(value);
        var hundreds = value / 100;
        var rest = value % 100;
        // Example: 100 is cent and 305 is trois cent cinq; cent never takes a plural s here.
        var result = hundreds == 1 ? "cent" : FormatBelowHundred(hundreds) + " cent";
        return rest == 0 ? result : result + " " + FormatBelowHundred(rest);
    }

    private static string FormatBelowHundred(int value)
    {
        string[] units = { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize" };
        // The table covers 0–16, and 17–19 become dix-sept and so on. 72–79 reuse the teens after
        // soixante and 81–99 after quatre-vingt, as in soixante-quinze and quatre-vingt-onze, with
        // 71 and 80 spelled as special cases.
        if (value < units.Length) return units[value];
        if (value < 20) return "dix-" + units[value - 10];
        if (value < 70) return FormatTens(value, value / 10 * 10);
        if (value < 80) return value == 71 ? "soixante et onze" : "soixante-" + FormatBelowHundred(value - 60);
        return value == 80 ? "quatre-vingts" : "quatre-vingt-" + FormatBelowHundred(value - 80);
    }

    private static string FormatTens(int value, int tens)
    {
        var unit = value - tens;
        var root = tens switch { 20 => "vingt", 30 => "trente", 40 => "quarante", 50 => "cinquante", 60 => "soixante", _ => string.Empty };
        if (unit == 0) return root;
        // A unit of one joins with et, as in vingt et un; other units take a hyphen, as in
        // quarante-cinq.
        return unit == 1 ? root + " et un" : root + "-" + FormatBelowHundred(unit);
    }

    private static long ApplyIntegerDrop(long integer, int integerDigitsToDrop)
    {
        // Leading digits of the decimal text are removed: 12345 with two dropped gives 345, and
        // dropping as many digits as there are, or more, gives zero.
        if (integerDigitsToDrop <= 0) return integer;
        var digits = integer.ToString(CultureInfo.InvariantCulture);
        if (integerDigitsToDrop >= digits.Length) return 0;
        return long.Parse(digits[integerDigitsToDrop..], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Codes are compared after trimming and upper-casing, so a lower-case eur gives euro.
    /// </summary>
    private static string ResolveUnit(string currency) => currency.Trim().ToUpperInvariant() switch
    {
        "EUR" => "euro",
        "USD" => "dollar",
        _ => "points"
    };
}
