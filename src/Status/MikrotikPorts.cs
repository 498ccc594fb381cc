/*
 * Builds one status row per ethernet port of a RouterOS router by reading several menus
 * (interfaces, bridge ports, the bridge host table, ARP, DHCP leases and PoE) and joining them on
 * port name and upper-cased MAC address. Only the /interface read must succeed; the other menus
 * fall back to empty through TryPrintAsync. Each running port then costs one monitor round trip,
 * and each PoE port costs another. PowerCycleAsync reuses the PoE menu to reject ports that have
 * no output or whose output is off before it sends the power-cycle command.
 */
using RalteVex.Mikrotik.Api;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteVex.Mikrotik.Status;

/// <summary>
/// PowerWatts is null when the PoE monitor failed or its power text does not start with a number.
/// </summary>
public sealed record MikrotikPoeStatus(string Mode, string Status, double? PowerWatts);

/// <summary>
/// One row per physical switch port (ether1..), never one per VLAN subinterface: an uplink
/// trunking 5 VLANs reads as a single port, which is what the label on the panel says too.
/// </summary>
public static class MikrotikPorts
{
    /// <summary>
    /// A port shows at most this many devices. Behind a switch a port can carry hundreds of
    /// addresses; a few devices identify the port's occupant.
    /// </summary>
    public const int MaxDevicesPerPort = 5;

    public static async Task<IReadOnlyList<MikrotikPortStatus>> ReadAsync(
        IMikrotikClient client, CancellationToken cancellationToken = default)
    {
        // This read is not wrapped in TryPrintAsync, so a MikrotikException here reaches the
        // caller instead of producing an empty list.
        IReadOnlyList<RouterOsRecord> rows = await client.PrintAsync("/interface").ConfigureAwait(false);
        List<RouterOsRecord> interfaces = rows
            .Where(r => r.Get("type") == "ether" && !string.IsNullOrEmpty(r.Get("name"))).ToList();

        // port → bridge
        rows = await TryPrintAsync(client, "/interface/bridge/port").ConfigureAwait(false);
        // A port that appears in more than one bridge row keeps the bridge of the first row.
        Dictionary<string, string> bridgePorts = rows
            .Where(r => r.Get("interface") is not null)
            .GroupBy(r => r.Get("interface"))
            .ToDictionary(g => g.Key, g => g.First().Get("bridge"));

        // bridge host table: keep forwarded (non-local) entries only, grouped by port
        rows = await TryPrintAsync(client, "/interface/bridge/host").ConfigureAwait(false);
        // The router's own (local) entries are dropped. MACs are upper-cased and de-duplicated so
        // they match the upper-case keys built by ReadAddressesAsync.
        Dictionary<string, List<string>> hosts = rows
            .Where(r => !IsTrue(r.Get("local")) && r.Get("mac-address") is not null && r.Get("on-interface") is not null)
            .GroupBy(r => r.Get("on-interface"))
            .ToDictionary(g => g.Key, g => g.Select(r => r.Get("mac-address")!.ToUpperInvariant()).Distinct().ToList());

        // Addresses and host names of every ARP entry and DHCP lease on the box.
        Dictionary<string, KnownAddress> addresses = await ReadAddressesAsync(client).ConfigureAwait(false);

        IReadOnlyList<RouterOsRecord> poeRows = await TryPrintAsync(client, "/interface/ethernet/poe").ConfigureAwait(false);
        // PoE names must be unique here, because ToDictionary throws on a repeated key.
        Dictionary<string, RouterOsRecord> poe = poeRows.Where(r => r.Get("name") is not null)
                                                        .ToDictionary(r => r.Get("name")!, r => r);

        var ports = new List<MikrotikPortStatus>();
        // Ports sort numerically within a prefix, so ether2 comes before ether10, every ether port
        // comes before sfp1, and names without digits come last.
        foreach (RouterOsRecord row in interfaces.OrderBy(r => PortOrder(r.Get("name"))))
        {
            string name = row.Get("name")!;
            var linkUp = IsTrue(row.Get("running"));

            // Ports that are down skip the monitor round trip and report a null rate.
            string? rate = linkUp ? await ReadRateAsync(client, name, cancellationToken).ConfigureAwait(false) : null;
            MikrotikPoeStatus? poeStatus = null;
            if (poe.TryGetValue(name, out RouterOsRecord? poeRow))
                poeStatus = await ReadPoeAsync(client, name, poeRow, cancellationToken).ConfigureAwait(false);

            // The device list is capped at MaxDevicesPerPort, but the full MAC count is still
            // reported. For example, a port with 12 MACs shows the first 5 in host-table order and
            // reports a count of 12.
            var macs = hosts.TryGetValue(name, out List<string>? m) ? m : [];
            var shown = macs.Take(MaxDevicesPerPort)
                .Select(mac => new MikrotikPortDevice(
                    mac,
                    addresses.TryGetValue(mac, out KnownAddress? a) ? a.Addresses : [],
                    addresses.TryGetValue(mac, out a) ? a.HostName : null))
                .ToList();

            ports.Add(new MikrotikPortStatus(
                name,
                linkUp,
                IsTrue(row.Get("disabled")),
                rate,
                bridgePorts.TryGetValue(name, out string? bridge) ? bridge : null,
                row.Comment,
                row.Get("last-link-up-time"),
                row.Get("last-link-down-time"),
                int.TryParse(row.Get("link-downs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ld) ? ld : null,
                poeStatus,
                shown,
                macs.Count));
        }

        return ports;
    }

    /// <summary>
    /// Restarts the PoE supply of a port — the equivalent of unplugging and re-plugging the cable
    /// at the other end. Fails when the port has no PoE output at all or when it is switched off
    /// in RouterOS, so that the caller is told so instead of believing it happened.
    /// </summary>
    public static async Task<string> PowerCycleAsync(
        IMikrotikClient client, string port, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RouterOsRecord> poe = await TryPrintAsync(client, "/interface/ethernet/poe").ConfigureAwait(false);
        // An empty result from a failed PoE menu read also lands here, so the caller gets the "no
        // PoE output" error.
        RouterOsRecord row = poe.FirstOrDefault(r => r.Get("name") == port)
            ?? throw new MikrotikException(client.Host, $"{port} has no PoE output on this router.");

        var mode = row.Get("poe-out");
        if (mode == "off")
            throw new MikrotikException(client.Host, $"PoE output of {port} is switched off (poe-out=off): nothing to restart.");

        // Math.Round uses banker's rounding, then the result is clamped to 1..60. So 2.5 s becomes
        // 2, 0.3 s becomes 0 and is raised to 1, and 90 s becomes 60.
        int seconds = Math.Clamp((int)Math.Round(duration.TotalSeconds), 1, 60);
        await client.ExecuteAsync(new RouterOsCommand("/interface/ethernet/poe/power-cycle")
            .With("numbers", port)
            .With("duration", seconds.ToString(CultureInfo.InvariantCulture) + "s"), cancellationToken).ConfigureAwait(false);

        // The message reports the clamped value that was actually sent, not the requested
        // duration.
        return $"PoE power of {port} off for {seconds} s, then back on";
    }

    /// <summary>
    /// Returns null when the monitor command fails or answers with no record.
    /// </summary>
    private static async Task<string?> ReadRateAsync(IMikrotikClient client, string name, CancellationToken cancellationToken)
        => (await MonitorOnceAsync(client, "/interface/ethernet/monitor", name, cancellationToken).ConfigureAwait(false))?.Get("rate");

    private static async Task<MikrotikPoeStatus> ReadPoeAsync(
        IMikrotikClient client, string name, RouterOsRecord row, CancellationToken cancellationToken)
    {
        // If the monitor fails, mode and status fall back to the values from the print row. Power
        // comes only from the monitor, so it is null in that case.
        RouterOsRecord? monitor = await MonitorOnceAsync(client, "/interface/ethernet/poe/monitor", name, cancellationToken).ConfigureAwait(false);
        return new MikrotikPoeStatus(
            monitor?.Get("poe-out") ?? row.Get("poe-out"),
            monitor?.Get("poe-out-status") ?? row.Get("poe-out-status"),
            LeadingNumber(monitor?.Get("poe-out-power")));
    }

    /// <summary>`once` makes the monitor verb answer with a single sample.</summary>
    private static async Task<RouterOsRecord?> MonitorOnceAsync(
        IMikrotikClient client, string command, string name, CancellationToken cancellationToken)
    {
        try
        {
            // `once` is sent as a flag with an empty value.
            var result = await client.ExecuteAsync(new RouterOsCommand(command)
                .With("numbers", name)
                .With("once", string.Empty), cancellationToken).ConfigureAwait(false);
            return result.Records.FirstOrDefault();
        }
        catch (MikrotikException)
        {
            // Only MikrotikException is absorbed; any other exception propagates.
            return null;
        }
    }

    /// <summary>ARP (live) and DHCP leases (past) keyed by MAC; the first host name seen wins.</summary>
    private static async Task<Dictionary<string, KnownAddress>> ReadAddressesAsync(IMikrotikClient client)
    {
        // Keys are compared ordinally, so every caller upper-cases the MAC before lookup.
        var known = new Dictionary<string, KnownAddress>(StringComparer.Ordinal);

        foreach (RouterOsRecord r in await TryPrintAsync(client, "/ip/arp").ConfigureAwait(false))
        {
            string? mac = r.Get("mac-address")?.ToUpperInvariant();
            string? address = r.Get("address");
            // Entries without a MAC or address, failed entries and all-zero MACs are skipped.
            if (mac is null || address is null || r.Get("status") == "failed" || mac == "00:00:00:00:00:00")
                continue;
            Add(known, mac, address, null);
        }

        // Leases are read after ARP, so live ARP addresses stay first in each list. A lease
        // without an address can still supply a host name.
        foreach (RouterOsRecord r in await TryPrintAsync(client, "/ip/dhcp-server/lease").ConfigureAwait(false))
        {
            string? mac = r.Get("mac-address")?.ToUpperInvariant();
            if (mac is not null)
                Add(known, mac, r.Get("address"), r.Get("host-name"));
        }

        return known;
    }

    private static void Add(Dictionary<string, KnownAddress> known, string mac, string? address, string? hostName)
    {
        // `with` makes a shallow copy, so the replacement record shares the same Addresses list
        // and no address collected so far is lost.
        if (!known.TryGetValue(mac, out KnownAddress? a))
            known[mac] = a = new KnownAddress([], hostName);
        else if (a.HostName is null && hostName is not null)
            known[mac] = a = a with { HostName = hostName };

        // Duplicate addresses are ignored, so an IP seen in both ARP and a lease appears once.
        if (address is not null && !a.Addresses.Contains(address))
            a.Addresses.Add(address);
    }

    private static async Task<IReadOnlyList<RouterOsRecord>> TryPrintAsync(IMikrotikClient client, string menu)
    {
        try
        {
            return await client.PrintAsync(menu).ConfigureAwait(false);
        }
        catch (MikrotikException)
        {
            // A menu the router rejects, for example because that package is absent, reads as no
            // rows.
            return [];
        }
    }

    /// <summary>
    /// Null and any other text count as false.
    /// </summary>
    private static bool IsTrue(string? value) => value is "true" or "yes";

    private static (int Kind, int Number, string Name) PortOrder(string? name)
    {
        // Splits off the leading non-digit prefix and the first digit run. "ether10" gives (0,
        // 10), "sfp1" gives (1, 1), and "bridge" does not match, giving (2, 0).
        Match m = Regex.Match(name ?? "", @"^(\D*)(\d+)");
        return m.Success
            ? (m.Groups[1].Value == "ether" ? 0 : 1, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), name!)
            : (2, 0, name ?? "");
    }

    /// <summary>`19.0W/89.0W` (drawn / budget) → 19.0.</summary>
    private static double? LeadingNumber(string? value)
    {
        if (value is null)
            return null;
        // Only a leading integer or decimal matches. "19.0W/89.0W" gives 19.0, while ".5W" or "W"
        // gives null.
        Match m = Regex.Match(value, @"^\d+(\.\d+)?");
        return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The record is immutable, but its Addresses list is filled in place by Add.
    /// </summary>
    private sealed record KnownAddress(List<string> Addresses, string? HostName);
}
