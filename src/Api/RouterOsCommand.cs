using System.Text;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// One RouterOS API sentence: the command path followed by attribute and query words.
/// </summary>
public sealed class RouterOsCommand
{
    /// <summary>Characters a CLI value may hold without quotes.</summary>
    private const string BareCharacters = ".,:/_-*+@";

    private readonly List<string> _words;

    public RouterOsCommand(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        Path = path;
        _words = [path];
    }

    public string Path { get; }

    /// <summary>The sentence as it is sent, the path first.</summary>
    public IReadOnlyList<string> Words => _words;

    /// <summary>Adds the attribute word <c>=name=value</c>.</summary>
    public RouterOsCommand With(string name, string value)
    {
        _words.Add($"={name}={value}");
        return this;
    }

    /// <summary>Adds each pair as an attribute, so a whole property list is passed at once.</summary>
    public RouterOsCommand With(IEnumerable<KeyValuePair<string, string>> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var (name, value) in values)
        {
            With(name, value);
        }

        return this;
    }

    /// <summary>Adds the query word <c>?name=value</c> that filters a print.</summary>
    public RouterOsCommand Where(string name, string value)
    {
        _words.Add($"?{name}={value}");
        return this;
    }

    /// <summary>
    /// The command as a terminal would take it, for the change report, e.g.
    /// <c>/ip route set *3 distance=2</c>. Every change is logged, so passwords and keys are
    /// written as <c>***</c>.
    /// </summary>
    public string ToCliString()
    {
        var text = new StringBuilder();
        var segments = Path.TrimStart('/').Split('/');
        text.Append('/').Append(string.Join(' ', segments));
        foreach (var word in _words.Skip(1))
        {
            var separator = word.IndexOf('=', 1);
            var name = separator < 0 ? word[1..] : word[1..separator];
            var value = separator < 0 ? string.Empty : word[(separator + 1)..];
            if (word[0] == '=' && name == ".id")
            {
                // The row id stands bare after the verb, as the terminal takes it.
                text.Append(' ').Append(value);
                continue;
            }

            if (name == "password" || name.EndsWith("-key", StringComparison.Ordinal))
            {
                value = "***";
            }

            text.Append(' ').Append(name).Append('=').Append(Quote(value));
        }

        return text.ToString();
    }

    private static string Quote(string value)
    {
        if (value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || BareCharacters.Contains(c)))
        {
            return value;
        }

        var escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("\n", "\\n");
        return "\"" + escaped + "\"";
    }
}
