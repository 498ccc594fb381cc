/*
 * Parses version strings reported by RouterOS into numeric major, minor and patch parts. Versions
 * compare in that order, and the trimmed original text is kept for display and for reading a
 * parenthesised release channel.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// Parsed RouterOS version usable for comparisons, e.g. <c>version.IsAtLeast(6, 49)</c>.
/// </summary>
public sealed record RouterOsVersion(int Major, int Minor, int Patch, string Raw) : IComparable<RouterOsVersion>
{
    /// <summary>
    /// Matches only the leading one to three dot-separated numbers after optional whitespace and
    /// ignores any trailing text, so "6.49.7 (stable)" yields 6, 49, 7.
    /// </summary>
    private static readonly Regex Pattern = new(@"^\s*(\d+)(?:\.(\d+))?(?:\.(\d+))?", RegexOptions.Compiled);

    public static bool TryParse(string? value, out RouterOsVersion version)
    {
        // On failure the out value is still a 0.0.0 version carrying the untrimmed input, or an
        // empty Raw for null.
        version = new RouterOsVersion(0, 0, 0, value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var match = Pattern.Match(value);
        if (!match.Success)
        {
            return false;
        }

        var major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // Missing parts default to zero, so "7" parses as 7.0.0.
        var minor = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        var patch = match.Groups[3].Success ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        version = new RouterOsVersion(major, minor, patch, value.Trim());
        return true;
    }

    public bool IsAtLeast(int major, int minor = 0, int patch = 0)
    {
        // CompareTo ignores Raw, so an empty Raw is enough for the comparison target.
        return CompareTo(new RouterOsVersion(major, minor, patch, string.Empty)) >= 0;
    }

    public int CompareTo(RouterOsVersion? other)
    {
        if (other is null)
        {
            // Any version sorts after null.
            return 1;
        }

        var result = Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }

        result = Minor.CompareTo(other.Minor);
        return result != 0 ? result : Patch.CompareTo(other.Patch);
    }

    /// <summary>Release channel when the router reported one, e.g. "stable" or "long-term".</summary>
    public string? Channel
    {
        get
        {
            // Only the first '(' and first ')' are used, so "7.1 (stable)" gives "stable", and an
            // unclosed or reversed pair gives null.
            var open = Raw.IndexOf('(');
            var close = Raw.IndexOf(')');
            return open >= 0 && close > open ? Raw[(open + 1)..close] : null;
        }
    }

    public override string ToString()
    {
        // Falls back to the numeric form when Raw is empty, as for a failed parse of null or a
        // version built only for comparison.
        return Raw.Length > 0 ? Raw : $"{Major}.{Minor}.{Patch}";
    }
}
