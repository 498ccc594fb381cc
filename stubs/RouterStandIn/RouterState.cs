// Stand-in for a MikroTik router's configuration: its menus and rows, the users, the monitor samples, and what RouterOS derives by itself.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalteVex.Mikrotik.WireGuard;

namespace RouterStandIn;

public sealed class RouterState
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _monitor;
    private readonly Dictionary<string, Dictionary<string, string>> _leases;
    private int _lastId;

    internal RouterState(JsonObject seed)
    {
        foreach ((string key, JsonNode? node) in seed)
        {
            if (key.StartsWith('/'))
                Menus[key] = node.Deserialize<List<Dictionary<string, string>>>() ?? [];
        }

        _monitor = seed["monitor"].Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>() ?? [];
        _leases = seed["leases"].Deserialize<Dictionary<string, Dictionary<string, string>>>() ?? [];
        Mndp = seed["mndp"].Deserialize<MndpSeed>(StandIn.Json)!;

        List<Dictionary<string, string>> rows = Menus.Values.SelectMany(r => r).ToList();
        _lastId = rows.Select(r => r.TryGetValue(".id", out string? id) ? int.Parse(id[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0)
            .DefaultIfEmpty().Max();
        foreach (Dictionary<string, string> row in rows)
            row.TryAdd(".id", NewId());
    }

    public Dictionary<string, List<Dictionary<string, string>>> Menus { get; } = [];

    public Dictionary<string, TimeSpan> ReplyDelays { get; } = [];

    internal MndpSeed Mndp { get; }

    public IReadOnlyList<Dictionary<string, string>> Rows(string menu)
    {
        lock (_sync)
            return Menus.TryGetValue(menu, out var rows) ? rows.Select(r => new Dictionary<string, string>(r)).ToList() : [];
    }

    internal string Value(string menu, string name)
    {
        lock (_sync)
            return Menus.GetValueOrDefault(menu)?.FirstOrDefault()?.GetValueOrDefault(name) ?? "";
    }

    internal bool Login(string name, string password)
    {
        lock (_sync)
            return Menus.GetValueOrDefault("/user")?.Any(u => u.GetValueOrDefault("name") == name && u.GetValueOrDefault("password", "") == password) == true;
    }

    internal TimeSpan DelayOf(string path)
    {
        lock (_sync)
            return ReplyDelays.GetValueOrDefault(path);
    }

    /// <summary>Runs one command and gives the sentences of its answer; a refusal is a `!trap` then `!done`.</summary>
    internal List<string[]> Execute(string path, Dictionary<string, string> attributes, List<KeyValuePair<string, string>> queries)
    {
        lock (_sync)
        {
            try
            {
                return Run(path, attributes, queries);
            }
            catch (Exception e)
            {
                return Trap(e.Message);
            }
        }
    }

    internal static List<string[]> Trap(string message) => [["!trap", "=message=" + message], ["!done"]];

    private List<string[]> Run(string path, Dictionary<string, string> attributes, List<KeyValuePair<string, string>> queries)
    {
        int slash = path.LastIndexOf('/');
        string menu = slash > 0 ? path[..slash] : path;
        string verb = path[(slash + 1)..];
        if (!Menus.TryGetValue(menu, out var rows))
            throw new InvalidOperationException("no such command prefix");

        string? id = attributes.GetValueOrDefault(".id") ?? attributes.GetValueOrDefault("numbers");
        switch (verb)
        {
            case "print":
                // Queries are plain equality tests that must all hold; RouterOS also supports ?<,
                // ?>, ?- and ?# query words.
                return [.. rows.Where(r => queries.All(q => r.GetValueOrDefault(q.Key) == q.Value)).Select(Reply), ["!done"]];
            case "add":
                var row = new Dictionary<string, string> { [".id"] = NewId() };
                foreach ((string name, string value) in attributes)
                    row[name] = value;
                Derive(menu, row, added: true);
                rows.Add(row);
                return [["!done", "=ret=" + row[".id"]]];
            case "set":
                Dictionary<string, string> target = id is not null ? Find(rows, id)
                    : rows.Count == 1 ? rows[0] : throw new InvalidOperationException("no such item");
                foreach ((string name, string value) in attributes.Where(a => a.Key is not (".id" or "numbers")))
                    target[name] = value;
                Derive(menu, target, added: false);
                break;
            case "remove":
                // Takes one id, whereas RouterOS also accepts a comma-separated list of ids for
                // remove.
                rows.Remove(Find(rows, id));
                break;
            case "move":
                var moved = Find(rows, id);
                // A missing destination is refused as "no such item"; RouterOS moves the item to
                // the end of the list instead.
                var before = Find(rows, attributes.GetValueOrDefault("destination"));
                rows.Remove(moved);
                rows.Insert(rows.IndexOf(before), moved);
                break;
            case "monitor":
                var sample = _monitor.GetValueOrDefault(path)?.GetValueOrDefault(id ?? "")
                    ?? throw new InvalidOperationException("no such item");
                return [Reply(sample), ["!done"]];
            case "power-cycle" when menu == "/interface/ethernet/poe":
                if (!rows.Any(r => r.GetValueOrDefault("name") == id))
                    throw new InvalidOperationException("no such item");
                break;
            default:
                throw new InvalidOperationException("no such command");
        }

        return [["!done"]];
    }

    /// <summary>RouterOS never shows a user's password.</summary>
    private static string[] Reply(Dictionary<string, string> row) =>
        ["!re", .. row.Where(p => p.Key != "password").OrderBy(p => p.Key != ".id").Select(p => $"={p.Key}={p.Value}")];

    private static Dictionary<string, string> Find(List<Dictionary<string, string>> rows, string? id) =>
        rows.FirstOrDefault(r => r[".id"] == id) ?? throw new InvalidOperationException("no such item");

    private void Derive(string menu, Dictionary<string, string> row, bool added)
    {
        if (menu == "/interface/wireguard")
        {
            row.TryAdd("private-key", WireGuardKeys.GeneratePrivateKey());
            row["public-key"] = WireGuardKeys.GetPublicKey(row["private-key"]);
            if (added)
            {
                row.TryAdd("running", "true");
                Menus["/interface"].Add(new() { [".id"] = NewId(), ["name"] = row.GetValueOrDefault("name", ""), ["type"] = "wg", ["running"] = "true" });
            }
        }
        else if (menu == "/ip/dhcp-client" && added)
        {
            // The status is set once when the client is added and nothing changes it afterwards,
            // while RouterOS goes from searching to bound as the DHCP exchange completes.
            if (_leases.TryGetValue(row.GetValueOrDefault("interface", ""), out var lease))
            {
                row["status"] = "bound";
                row["address"] = lease.GetValueOrDefault("address", "");
                row["gateway"] = lease.GetValueOrDefault("gateway", "");
            }
            else
            {
                row["status"] = "searching...";
            }
        }
    }

    private string NewId() => "*" + (++_lastId).ToString("X", CultureInfo.InvariantCulture);
}

internal sealed record MndpSeed(string MacAddress, string SoftwareId, uint Uptime, string Interface);
