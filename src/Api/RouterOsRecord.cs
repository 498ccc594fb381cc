using System.Globalization;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// One row of a reply (<c>!re</c>), built from its <c>=name=value</c> words.
/// </summary>
public sealed class RouterOsRecord
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public RouterOsRecord(IEnumerable<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        foreach (var word in words)
        {
            // Only attribute words carry values; the value may itself contain '='.
            var separator = word.Length > 1 && word[0] == '=' ? word.IndexOf('=', 1) : -1;
            if (separator > 0)
            {
                _values[word[1..separator]] = word[(separator + 1)..];
            }
        }
    }

    /// <summary>The row's <c>.id</c>; empty when the reply carried none.</summary>
    public string Id => Get(".id") ?? string.Empty;

    /// <summary>Rows RouterOS makes itself; they cannot be edited.</summary>
    public bool IsDynamic => GetBool("dynamic") == true;

    public string? Comment => Get("comment");

    /// <summary>The value, or null when the router did not send the property.</summary>
    public string? Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

    /// <summary>RouterOS writes booleans as true/false or yes/no; anything else is unknown.</summary>
    public bool? GetBool(string name) => RouterOsValues.ParseBool(Get(name));

    public long? GetLong(string name) =>
        long.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public TimeSpan? GetDuration(string name) => RouterOsValues.ParseDuration(Get(name));
}
