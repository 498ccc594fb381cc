using System;
using System.Globalization;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// RouterOS scripts the provisioning registers. They live in the router itself so they keep
/// working while the Hub is unreachable.
/// </summary>
internal static class RouterOsScripts
{
    /// <summary>
    /// Comment prefix of the routes the failover checks use. The WAN lease script moves them to
    /// the current WAN gateway.
    /// </summary>
    public const string WanCheckRoutePrefix = "raltevex:wan-check-";

    /// <summary>
    /// Comment prefix of the default routes of the uplinks.
    /// </summary>
    public const string WanDefaultRoutePrefix = "raltevex:wan-default-";

    /// <summary>
    /// Comment of the peer the watchdog re-resolves.
    /// </summary>
    public const string VpnPeerComment = "raltevex:vpn-peer";

    /// <summary>
    /// Name of the watchdog scheduler.
    /// </summary>
    public const string VpnWatchdogName = "raltevex-vpn-watchdog";

    /// <summary>
    /// <c>/ip dhcp-client</c> <c>script=</c> body. RouterOS runs it with the client's own
    /// <c>$bound</c> / <c>$gateway</c> / <c>$gateway-address</c> / <c>$lease-address</c>
    /// variables in scope.
    /// </summary>
    public static string WanLeaseScript() =>
        "# raltevex: keeps the failover check routes on the current WAN gateway (managed by RalteVex.Mikrotik)\n" +
        ":if ($bound=1) do={\n" +
        "  :local gw $\"gateway-address\"\n" +
        "  :foreach r in=[/ip route find where comment~\"^raltevex:wan-check-\"] do={\n" +
        "    :do { /ip route set $r gateway=$gw } on-error={}\n" +
        "  }\n" +
        "  :log info (\"raltevex: WAN lease \" . $\"lease-address\" . \" gateway \" . $gw)\n" +
        "} else={\n" +
        "  :log warning \"raltevex: WAN lease lost\"\n" +
        "}".Replace("\r", string.Empty);

    /// <summary>
    /// Script body run when the primary uplink goes up or down. It logs the change and tears down
    /// live connections so they are re-established over the active uplink.
    /// </summary>
    public static string UplinkChangedScript(bool up) =>
        (up
            ? ":log warning \"raltevex: primary uplink restored - traffic returns to WAN\"\n"
            : ":log warning \"raltevex: primary uplink check failed - traffic moves to LTE\"\n") +
        ":foreach c in=[/ip firewall connection find] do={ :do { /ip firewall connection remove $c } on-error={} }\n";

    /// <summary>
    /// Body of the watchdog scheduler that re-resolves the Hub endpoint once a handshake goes
    /// this stale.
    /// </summary>
    public static string VpnWatchdogScript(int handshakeTimeoutSeconds) =>
        $"# raltevex: WireGuard watchdog (managed by RalteVex.Mikrotik)\n" +
        $":foreach p in=[/interface wireguard peers find where comment=\"{VpnPeerComment}\" && disabled=no] do={{\n" +
        $"  :local hs\n" +
        $"  :do {{ :set hs [/interface wireguard peers get $p last-handshake] }} on-error={{}}\n" +
        $"  :local stale true\n" +
        $"  :if ([:typeof $hs] = \"time\") do={{ :if ($hs <= {TimeSpan.FromSeconds(handshakeTimeoutSeconds).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture)}) do={{ :set stale false }} }}\n" +
        $"  :if ($stale) do={{\n" +
        $"    :local ep [/interface wireguard peers get $p endpoint-address]\n" +
        $"    :log warning (\"raltevex: VPN handshake stale (\" . [:tostr $hs] . \"), re-resolving \" . $ep)\n" +
        $"    :do {{ /interface wireguard peers set $p endpoint-address=$ep }} on-error={{ :log error \"raltevex: VPN watchdog could not reset the peer\" }}\n" +
        $"  }}\n" +
        $"}}".Replace("\r", string.Empty);
}
