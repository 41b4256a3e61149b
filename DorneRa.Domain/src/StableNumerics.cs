using System.Numerics;

namespace DorneRa.Domain;

/// <summary>
/// Provides language-stable numeric conversion and presentation helpers.
/// Double precision is the estimator working representation, while decimal is
/// the bounded canonical settlement and contract representation for public DTOs.
/// </summary>
public static class StableNumerics
{
    private static ReadOnlySpan<double> DoublePowers10 =>
    [
        1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9,
        1e10, 1e11, 1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19,
        1e20, 1e21, 1e22, 1e23, 1e24, 1e25, 1e26, 1e27, 1e28
    ];
    private static ReadOnlySpan<uint> UInt32Powers10 => [1U, 10U, 100U, 1000U, 10000U, 100000U, 1000000U, 10000000U, 100000000U, 1000000000U];

    /// <summary>
    /// Converts a double to the nearest 15-significant-decimal-digit decimal.
    /// The 15-digit ceiling is intentional: both rounded boundaries remain double round-trip stable,
    /// while avoiding 17-digit decimal strings and BigInteger on the historical dataset hot path.
    /// </summary>
    public static decimal ToDecimal(double value) {
        // Biased exponent minus 1022, so a value in [1, 2) gives 1; zero and subnormals fall far
        // below -94 and return zero.
        int rawExponent = unchecked((int)((BitConverter.DoubleToUInt64Bits(value) >> 52) & 0x7FFu)) - 1022;
        if (rawExponent < -94) return decimal.Zero;
        if (rawExponent > 96) throw new OverflowException("Value was either too large or too small for a Decimal.");

        bool negative = value < 0;
        double magnitude = negative ? -value : value;
        // 19728/65536 approximates log10(2); the scale aims the magnitude at about 15 integer
        // digits before rounding.
        int exponent = 14 - ((rawExponent * 19728) >> 16);
        if (exponent >= 0) {
            if (exponent > 28) exponent = 28;
            magnitude *= DoublePowers10[exponent];
        } else if (exponent == -1 && magnitude < 1e15) {
            exponent = 0;
        } else {
            magnitude /= DoublePowers10[-exponent];
        }
        // The log estimate can undershoot by one digit; one extra multiply restores the 15th
        // digit.
        if (magnitude < 1e14 && exponent < 28) { magnitude *= 10; exponent += 1; }

        ulong mantissa = (ulong)Math.Round(magnitude, MidpointRounding.ToEven);
        if (mantissa == 0) return decimal.Zero;
        // A negative scale means the value is an integer too large for 15 digits; the missing
        // trailing zeros are multiplied back in 128 bits.
        if (exponent < 0) {
            UInt128 wide = (UInt128)mantissa * (UInt128)Pow10(-exponent);
            return new decimal((int)(uint)wide, (int)(uint)(wide >> 32), (int)(uint)(wide >> 64), negative, 0);
        }

        int maximumShift = Math.Min(exponent, 14);
        // Trailing decimal zeros are stripped in 8/4/2/1 steps, never past scale zero; the low-bit
        // tests skip a division when a multiple of 10^n must be divisible by 2^n.
        if ((byte)mantissa == 0 && maximumShift >= 8 && Divides(ref mantissa, 100000000U)) {
            exponent -= 8;
            maximumShift -= 8;
        }
        if ((mantissa & 15U) == 0 && maximumShift >= 4 && Divides(ref mantissa, 10000U)) {
            exponent -= 4;
            maximumShift -= 4;
        }
        if ((mantissa & 3U) == 0 && maximumShift >= 2 && Divides(ref mantissa, 100U)) {
            exponent -= 2;
            maximumShift -= 2;
        }
        if ((mantissa & 1U) == 0 && maximumShift >= 1 && Divides(ref mantissa, 10U)) exponent -= 1;
        return new decimal((int)(uint)mantissa, (int)(uint)(mantissa >> 32), 0, negative, (byte)exponent);
    }

    /// <summary>Converts a nullable double to nullable canonical decimal.</summary>
    public static decimal? ToDecimal(double? value) => value is { } v ? ToDecimal(v) : null;

    /// <summary>
    /// Converts a decimal back to double without introducing a formatting round trip.
    /// </summary>
    public static double ToDouble(decimal value) {
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        ulong mantissa = (ulong)(uint)bits[1] << 32 | (uint)bits[0];
        int exponent = (bits[3] >> 16) & 0xFF;

        // The 96-bit integer is rebuilt as a double, with the high word weighted by 2^64, then
        // divided by 10^scale.
        double result = (mantissa + (uint)bits[2] * 18446744073709551616.0) / DoublePowers10[exponent];
        return bits[3] < 0 ? -result : result;
    }

    /// <summary>Converts a nullable decimal back to nullable double.</summary>
    public static double? ToDouble(decimal? value) => value is { } v ? ToDouble(v) : null;

    /// <summary>
    /// Rounds without the unstable G17→parse expansion performed by
    /// Math.Round(double, digits); rare values outside the fast decimal range
    /// retain the framework algorithm.
    /// </summary>
    public static double Round(double value, int digits, MidpointRounding mode = MidpointRounding.ToEven) {
        ArgumentOutOfRangeException.ThrowIfNegative(digits);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(digits, 15);
        // Above 1e16 a double has no fractional digits to round, and scaling could overflow.
        if (Math.Abs(value) < 1e16) {
            double scalingFactor = DoublePowers10[digits];
            value = Math.Round(value * scalingFactor, mode) / scalingFactor;
        }
        return value;
    }

    /// <summary>
    /// Powers above 10^9 are built from two 32-bit entries; the shown callers ask for at most 10^28
    /// divided out elsewhere.
    /// </summary>
    private static ulong Pow10(int power) => power >= 10
        ? (ulong)UInt32Powers10[9] * UInt32Powers10[power - 9]
        : UInt32Powers10[power];

    private static bool Divides(ref ulong mantissa, uint denominator) {
        ulong quotient = mantissa / denominator;
        // Comparing only the low 32 bits is enough to test for a remainder below the 32-bit
        // denominator.
        if ((uint)mantissa != (uint)(quotient * denominator)) return false;
        mantissa = quotient;
        return true;
    }
}
