/*
 * Parses and orders the semantic versions used for builds and the launcher. TryParse trims
 * whitespace, strips leading v's and any +build suffix, splits the prerelease off at the first
 * dash, and then needs exactly three plain non-negative integers. Parse throws FormatException and
 * ParseOrNull gives null when TryParse fails. CompareTo orders by major, minor and patch, then by
 * prerelease. The comparison operators go through a null-aware Compare in which null ranks below
 * every version. Record equality, which == uses, compares all four members.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Torsatra.Hopscotch.Launcher.Core.Models;

/// <summary>
/// A semantic version (<c>MAJOR.MINOR.PATCH[-PRERELEASE][+BUILD]</c>, an optional leading <c>v</c>).
/// Ordering follows the SemVer 2.0 rules; build metadata is ignored.
/// </summary>
public sealed record SemVer(int Major, int Minor, int Patch, string? Prerelease = null) : IComparable<SemVer>
{
    public static SemVer Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a semantic version.");

    public static bool TryParse(string? text, [NotNullWhen(true)] out SemVer? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Example: " v1.2.3-rc.1+abc " becomes "1.2.3-rc.1+abc", then "1.2.3-rc.1" once the plus
        // suffix is cut off.
        var core = text.Trim().TrimStart('v', 'V');
        var plus = core.IndexOf('+');
        if (plus >= 0)
        {
            core = core[..plus];
        }

        string? prerelease = null;
        // Only the first dash splits, so "1.0.0-alpha-2" keeps "alpha-2" as its prerelease. An
        // empty prerelease, or an empty dot-separated identifier as in "1.0.0-rc..1", is rejected.
        var dash = core.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = core[(dash + 1)..];
            core = core[..dash];
            if (prerelease.Length == 0 || prerelease.Split('.').Any(part => part.Length == 0))
            {
                return false;
            }
        }

        var parts = core.Split('.');
        if (parts.Length != 3 || !TryPart(parts[0], out var major) || !TryPart(parts[1], out var minor) || !TryPart(parts[2], out var patch))
        {
            return false;
        }

        version = new SemVer(major, minor, patch, prerelease);
        return true;
    }

    /// <summary>Parses <paramref name="text"/>, or gives null when it is missing or not a version.</summary>
    public static SemVer? ParseOrNull(string? text) => TryParse(text, out var version) ? version : null;

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and separators, so "+1" and " 1" fail; values past
    /// int.MaxValue fail too.
    /// </summary>
    private static bool TryPart(string part, out int value) =>
        int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    public int CompareTo(SemVer? other)
    {
        // Any version ranks above null.
        if (other is null)
        {
            return 1;
        }

        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        return result != 0 ? result : ComparePrerelease(Prerelease, other.Prerelease);
    }

    /// <summary>A release ranks above any of its prereleases; identifiers compare numerically when both are numbers.</summary>
    private static int ComparePrerelease(string? left, string? right)
    {
        if (left is null || right is null)
        {
            // A version without a prerelease ranks above one with it: 1.0.0 > 1.0.0-rc.1, and two
            // releases are equal here.
            return left is null ? (right is null ? 0 : 1) : -1;
        }

        var a = left.Split('.');
        var b = right.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool aNumeric = int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var aNumber);
            bool bNumeric = int.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var bNumber);
            // Two numeric identifiers compare by value, so rc.2 < rc.11, where ordinal text would
            // put "11" first. A numeric identifier ranks below an alphanumeric one: 1 < alpha.
            int result = aNumeric && bNumeric ? aNumber.CompareTo(bNumber)
                : aNumeric ? -1
                : bNumeric ? 1
                : string.CompareOrdinal(a[i], b[i]);
            if (result != 0)
            {
                return result;
            }
        }

        // When every shared identifier matches, the longer list wins: alpha < alpha.1.
        return a.Length.CompareTo(b.Length);
    }

    public static bool operator <(SemVer? left, SemVer? right) => Compare(left, right) < 0;
    public static bool operator >(SemVer? left, SemVer? right) => Compare(left, right) > 0;
    public static bool operator <=(SemVer? left, SemVer? right) => Compare(left, right) <= 0;
    public static bool operator >=(SemVer? left, SemVer? right) => Compare(left, right) >= 0;

    /// <summary>
    /// Null ranks below any version and equal to null, so null &lt; 1.0.0 and null &gt;= null are
    /// both true.
    /// </summary>
    private static int Compare(SemVer? left, SemVer? right) => left is null ? (right is null ? 0 : -1) : left.CompareTo(right);

    public override string ToString() =>
        Prerelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Prerelease}";
}
