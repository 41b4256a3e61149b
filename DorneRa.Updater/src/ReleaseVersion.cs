/*
 * Parses release version strings and orders them by semantic-version precedence, so two versions
 * can be compared to tell which is newer.
 */
using System.Globalization;

namespace DorneRa.Updater;

/// <summary>
/// A semantic version, major.minor.patch[-prerelease][+build], ordered by semantic-version
/// precedence: a pre-release sorts before its release, and build metadata is ignored.
/// </summary>
public sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly long[] _core;
    private readonly string[] _prerelease;

    private ReleaseVersion(long[] core, string[] prerelease)
    {
        _core = core;
        _prerelease = prerelease;
    }

    public static ReleaseVersion Parse(string text)
    {
        // Build metadata after the first '+' is dropped, and the first '-' starts the pre-release:
        // 1.2.3-rc.2+abc gives core 1, 2, 3 and pre-release rc, 2.
        var value = text.Split('+', 2)[0];
        var dash = value.IndexOf('-');
        var core = (dash < 0 ? value : value[..dash]).Split('.');
        var prerelease = dash < 0 ? [] : value[(dash + 1)..].Split('.');
        if (core.Length != 3 || !core.All(IsNumber) || prerelease.Any(part => part.Length == 0))
            throw new FormatException($"'{text}' is not a release version.");
        return new([.. core.Select(part => long.Parse(part, CultureInfo.InvariantCulture))], prerelease);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < 3; i++)
            if (_core[i] != other._core[i]) return _core[i].CompareTo(other._core[i]);
        // When either side has no pre-release, the side without one sorts higher: 1.0.0 against
        // 1.0.0-rc.1 compares 2 with 0 and returns 1.
        if (_prerelease.Length == 0 || other._prerelease.Length == 0)
            return other._prerelease.Length.CompareTo(_prerelease.Length);
        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
        {
            string left = _prerelease[i], right = other._prerelease[i];
            // Numeric identifiers compare as numbers and sort before alphanumeric ones.
            var order = (IsNumber(left), IsNumber(right)) switch
            {
                (true, true) => left.Length != right.Length ? left.Length.CompareTo(right.Length) : string.CompareOrdinal(left, right),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(left, right),
            };
            if (order != 0) return order;
        }
        // When the shared identifiers are equal, more identifiers sort higher, so alpha comes
        // before alpha.1.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    /// <summary>
    /// At most 18 digits keeps the value within a long, and the leading-zero rule lets numeric
    /// identifiers compare by length first.
    /// </summary>
    private static bool IsNumber(string part) =>
        part.Length is > 0 and <= 18 && part.All(char.IsAsciiDigit) && (part.Length == 1 || part[0] != '0');
}
