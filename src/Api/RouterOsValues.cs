using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// Compares RouterOS values the way the router means them, so a value the router prints in
/// another form (yes/true, 1m/60s) does not count as a change.
/// </summary>
public static class RouterOsValues
{
    private static readonly Regex UnitDuration = new(@"^(?:(\d+)w)?(?:(\d+)d)?(?:(\d+)h)?(?:(\d+)m(?!s))?(?:(\d+)s)?(?:(\d+)ms)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ClockDuration = new(@"^(?:(\d+)d\s*)?(\d+):(\d{2}):(\d{2})(?:\.(\d+))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Equal text, the same boolean in either spelling, or the same duration in any form. A
    /// missing current value is never equivalent, so it is always written.
    /// </summary>
    public static bool AreEquivalent(string? current, string desired)
    {
        if (current is null)
        {
            return false;
        }

        if (current == desired)
        {
            return true;
        }

        if (ParseBool(current) is { } a && ParseBool(desired) is { } b)
        {
            return a == b;
        }

        return ParseDuration(current) is { } x && ParseDuration(desired) is { } y && x == y;
    }

    internal static bool? ParseBool(string? value) => value switch
    {
        "true" or "yes" => true,
        "false" or "no" => false,
        _ => null,
    };

    /// <summary>RouterOS durations: <c>1w2d3h4m5s</c>, <c>1s200ms</c> or <c>00:01:02</c>.</summary>
    internal static TimeSpan? ParseDuration(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var match = UnitDuration.Match(value);
        if (match.Success)
        {
            return TimeSpan.FromDays(7 * Number(match, 1) + Number(match, 2))
                + TimeSpan.FromHours(Number(match, 3))
                + TimeSpan.FromMinutes(Number(match, 4))
                + TimeSpan.FromSeconds(Number(match, 5))
                + TimeSpan.FromMilliseconds(Number(match, 6));
        }

        match = ClockDuration.Match(value);
        if (!match.Success)
        {
            return null;
        }

        var fraction = match.Groups[5].Success ? double.Parse("0." + match.Groups[5].Value, CultureInfo.InvariantCulture) : 0;
        return TimeSpan.FromDays(Number(match, 1)) + new TimeSpan((int)Number(match, 2), (int)Number(match, 3), (int)Number(match, 4))
            + TimeSpan.FromSeconds(fraction);
    }

    private static long Number(Match match, int group) =>
        match.Groups[group].Success ? long.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
}
