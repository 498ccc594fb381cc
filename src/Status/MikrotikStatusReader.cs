/*
 * Builds a snapshot of a RouterOS router from a series of print queries: device info, the WAN
 * link, the LTE modem, which default route is active, and the WireGuard tunnel. The interface list
 * is fetched once and shared by the WAN, LTE and VPN readers for their running flags. The package
 * only supplies interface names; when none is passed, a default package supplies them. The LTE
 * status is read before the uplink because the uplink classifier compares routes against the
 * modem's interface and gateway. The snapshot is stamped with the local time.
 */
using System.Globalization;
using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;

namespace RalteVex.Mikrotik.Status;

/// <summary>
/// Reads the complete state of a Mikrotik — device identity, WAN, LTE modem (signal quality,
/// CGNAT gateway) and the WireGuard tunnel.
/// </summary>
public sealed class MikrotikStatusReader
{
    /// <summary>
    /// Reads the status. <paramref name="package"/> tells the reader which interfaces play which
    /// role; when omitted, a default package is used.
    /// </summary>
    public async Task<MikrotikStatus> ReadAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage? package = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        package ??= new MikrotikConfigurationPackage();

        IRouterOsApiConnection api = client.Api;

        MikrotikDeviceInfo device = await client.RefreshDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

        IReadOnlyList<RouterOsRecord> interfaceRecords = await PrintAsync(api, "/interface", cancellationToken).ConfigureAwait(false);
        // Records without a name are dropped, and duplicate names keep their first record; without
        // the GroupBy, ToDictionary would throw on a repeated name. Lookups are case-sensitive.
        Dictionary<string, RouterOsRecord> interfaces = interfaceRecords
            .Where(i => i.Get("name") is not null)
            .GroupBy(i => i.Get("name")!)
            .Select(g => g.First())
            .ToDictionary(i => i.Get("name")!, StringComparer.Ordinal);

        string? wanName = package.Wan.Interface;
        // The WAN link state comes from the interface named in Wan.Interface, while its address
        // comes from the DHCP client on WanAddressInterface, and these two names can differ.
        string? leaseInterface = package.WanAddressInterface;

        RouterOsRecord? wanLease = (await PrintAsync(
            api, "/ip/dhcp-client", cancellationToken, ("interface", leaseInterface!)).ConfigureAwait(false)).FirstOrDefault();

        // Running is false when the WAN interface is missing or its running flag is absent or
        // false.
        MikrotikWanStatus wan = new(
            Interface: wanName!,
            Running: interfaces.TryGetValue(wanName!, out RouterOsRecord? wanInterface) && wanInterface.GetBool("running") == true,
            DhcpStatus: wanLease?.Get("status"),
            Address: wanLease?.Get("address"),
            Gateway: wanLease?.Get("gateway"));

        MikrotikLteStatus lte = await ReadLteAsync(api, package.Lte.Interface!, interfaces, cancellationToken).ConfigureAwait(false);

        (MikrotikUplink uplink, string? gateway) = await ReadUplinkAsync(api, leaseInterface!, lte, cancellationToken).ConfigureAwait(false);

        MikrotikVpnStatus vpn = await ReadVpnAsync(api, package.Vpn.InterfaceName!, interfaces, cancellationToken).ConfigureAwait(false);

        // The gateway here is the one chosen from the active default route, not the WAN lease
        // gateway.
        return new MikrotikStatus(device, wan, lte, uplink, gateway, vpn, DateTimeOffset.Now);
    }

    private static async Task<MikrotikLteStatus> ReadLteAsync(
        IRouterOsApiConnection api,
        string name,
        Dictionary<string, RouterOsRecord> interfaces,
        CancellationToken ct)
    {
        // When the modem interface is absent, the status reports Detected false and every radio and
        // address field null instead of querying the modem.
        if (!interfaces.TryGetValue(name, out RouterOsRecord? lteInterface))
        {
            return new MikrotikLteStatus(false, name, false, null, null, null, null, null, null, null, null, null);
        }

        // CGNAT IP and gateway usually come from the DHCP client bound to the modem.
        string? gateway = null;
        // A DHCP lease on the modem supplies both address and gateway. Otherwise the first static
        // address on the interface is used and the gateway stays null.
        RouterOsRecord? lease = (await PrintAsync(api, "/ip/dhcp-client", ct, ("interface", name)).ConfigureAwait(false)).FirstOrDefault();
        string? address;
        if (lease is not null)
        {
            address = lease.Get("address");
            gateway = lease.Get("gateway");
        }
        else
        {
            IReadOnlyList<RouterOsRecord> addresses = await PrintAsync(api, "/ip/address", ct, ("interface", name)).ConfigureAwait(false);
            address = addresses.FirstOrDefault()?.Get("address");
        }

        // Radio metrics — only present when the modem is powered and registered.
        RouterOsRecord? monitor = null;
        try
        {
            // The once argument asks monitor for a single sample. The first record holds the radio
            // fields, and every radio field is null when it is missing.
            RouterOsResponse response = await api.ExecuteAsync(
                new RouterOsCommand("/interface/lte/monitor").With("numbers", name).With("once", string.Empty), ct).ConfigureAwait(false);
            monitor = response.Records.FirstOrDefault();
        }
        catch (MikrotikCommandException)
        {
            // Radio metrics are omitted when the monitor command fails.
        }

        return new MikrotikLteStatus(
            Detected: true,
            Interface: name,
            Running: lteInterface.GetBool("running") == true,
            Address: address,
            Gateway: gateway,
            RegistrationStatus: monitor?.Get("registration-status"),
            Operator: monitor?.Get("current-operator"),
            AccessTechnology: monitor?.Get("access-technology"),
            Rssi: ParseSignal(monitor?.Get("rssi")),
            Rsrp: ParseSignal(monitor?.Get("rsrp")),
            Rsrq: ParseSignal(monitor?.Get("rsrq")),
            Sinr: ParseSignal(monitor?.Get("sinr")));
    }

    private static async Task<(MikrotikUplink Uplink, string? Gateway)> ReadUplinkAsync(
        IRouterOsApiConnection api,
        string wan,
        MikrotikLteStatus lte,
        CancellationToken ct)
    {
        // The router filters for IPv4 default routes. Locally, only active routes in the main
        // table are kept, and a route without a routing-table value counts as main.
        IReadOnlyList<RouterOsRecord> routes = await PrintAsync(api, "/ip/route", ct, ("dst-address", "0.0.0.0/0")).ConfigureAwait(false);
        List<RouterOsRecord> active = routes
            .Where(r => r.GetBool("active") == true && (r.Get("routing-table") ?? "main") == "main")
            .ToList();

        if (active.Count == 0)
        {
            return (MikrotikUplink.None, null);
        }

        // The first active route in the router's order decides the uplink, and any other active
        // routes are ignored.
        RouterOsRecord best = active[0];
        string gateway = best.Get("immediate-gw") ?? string.Empty;
        string? gatewayAddress = best.Get("gateway");

        // A route counts as Primary when its comment carries the wan-default tag or its next hop
        // leaves through the WAN-address interface.
        if (best.Comment?.StartsWith("raltevex:wan-default", StringComparison.Ordinal) == true
            || gateway.EndsWith("%" + wan, StringComparison.Ordinal))
        {
            return (MikrotikUplink.Primary, string.IsNullOrEmpty(gateway) ? gatewayAddress : gateway);
        }

        // A route counts as Backup when its next hop leaves through the modem, when its gateway
        // names the modem interface directly, or when its gateway equals the modem's DHCP gateway.
        if (gateway.EndsWith("%" + lte.Interface, StringComparison.Ordinal)
            || gatewayAddress == lte.Interface
            || (lte.Gateway is not null && gatewayAddress == lte.Gateway))
        {
            return (MikrotikUplink.Backup, string.IsNullOrEmpty(gateway) ? gatewayAddress : gateway);
        }

        // Each branch reports immediate-gw when present and falls back to the route's gateway
        // field otherwise.
        return (MikrotikUplink.Unknown, string.IsNullOrEmpty(gateway) ? gatewayAddress : gateway);
    }

    private static async Task<MikrotikVpnStatus> ReadVpnAsync(
        IRouterOsApiConnection api,
        string name,
        Dictionary<string, RouterOsRecord> interfaces,
        CancellationToken ct)
    {
        RouterOsRecord? wg;
        try
        {
            IReadOnlyList<RouterOsRecord> all = await PrintAsync(api, "/interface/wireguard", ct).ConfigureAwait(false);
            // A tunnel is found by its configured name first, then by the raltevex:vpn comment, so
            // a renamed tunnel is still found.
            wg = all.FirstOrDefault(w => w.Get("name") == name) ?? all.FirstOrDefault(w => w.Comment == "raltevex:vpn");
        }
        catch (MikrotikCommandException)
        {
            // A failing wireguard query is treated the same as finding no tunnel.
            wg = null;
        }

        if (wg is null)
        {
            // Without a tunnel, Configured is false and every other field is false or null.
            return new MikrotikVpnStatus(false, null, false, null, null, null, null, null, null, null);
        }

        string? wgName = wg.Get("name");

        IReadOnlyList<RouterOsRecord> peers = await PrintAsync(api, "/interface/wireguard/peers", ct, ("interface", wgName!)).ConfigureAwait(false);
        // Only the first peer of the tunnel is reported.
        RouterOsRecord? peer = peers.FirstOrDefault();

        IReadOnlyList<RouterOsRecord> tunnelAddresses = await PrintAsync(api, "/ip/address", ct, ("interface", wgName!)).ConfigureAwait(false);
        string? tunnelAddress = tunnelAddresses.FirstOrDefault()?.Get("address");

        string? endpointAddress = peer?.Get("endpoint-address");
        string? endpointPort = peer?.Get("endpoint-port");
        string? currentAddress = peer?.Get("current-endpoint-address");
        string? currentPort = peer?.Get("current-endpoint-port");

        return new MikrotikVpnStatus(
            Configured: true,
            Interface: wgName,
            Running: interfaces.TryGetValue(wgName!, out RouterOsRecord? intf) ? intf.GetBool("running") == true : wg.GetBool("running") == true,
            Address: tunnelAddress,
            PublicKey: wg.Get("public-key"),
            Endpoint: endpointAddress is null ? null : endpointAddress + ":" + endpointPort,
            CurrentEndpoint: string.IsNullOrEmpty(currentAddress) ? null : currentAddress + ":" + currentPort,
            LastHandshake: peer?.GetDuration("last-handshake"),
            RxBytes: peer?.GetLong("rx"),
            TxBytes: peer?.GetLong("tx"));
    }

    /// <summary>
    /// Keeps the leading run of digits and minus signs, so "-85dBm" gives -85, "-7.5" gives -7, and
    /// a text with no leading digits gives null.
    /// </summary>
    private static int? ParseSignal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Radio values arrive as "-85" or "-85dBm".
        string digits = new(value.Trim().TakeWhile(c => char.IsDigit(c) || c == '-').ToArray());
        return int.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int result)
            ? result
            : null;
    }

    /// <summary>
    /// Appends /print to the menu and adds each name/value pair as a query filter, so "/ip/route"
    /// becomes "/ip/route/print". With no pairs, every record in the menu is returned.
    /// </summary>
    private static async Task<IReadOnlyList<RouterOsRecord>> PrintAsync(
        IRouterOsApiConnection api,
        string menu,
        CancellationToken ct,
        params (string Name, string Value)[] where)
    {
        RouterOsCommand command = new(menu + "/print");
        foreach ((string name, string value) in where)
        {
            command.Where(name, value);
        }

        RouterOsResponse response = await api.ExecuteAsync(command, ct).ConfigureAwait(false);
        return response.Records;
    }
}
