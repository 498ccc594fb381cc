using System.Collections.Generic;
using System.Linq;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// Ordered list of RouterOS properties. <c>null</c> values are not added.
/// </summary>
internal sealed class Props : List<KeyValuePair<string, string>>
{
    public void Add(string name, string? value)
    {
        if (value != null)
        {
            base.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    /// <summary>
    /// Returns null when no property has that name; with duplicate names only the first one counts.
    /// </summary>
    public string? Get(string name) => this.FirstOrDefault(kv => kv.Key == name).Value;
}
