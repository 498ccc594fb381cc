using RalteVex.Mikrotik.Lte;

namespace RalteVex.Mikrotik.Configuration;

/// <summary>
/// Everything one provisioning run applies to a router; the defaults match a factory-reset device.
/// </summary>
public sealed class MikrotikConfigurationPackage
{
    /// <summary>Null leaves the router's password as it is.</summary>
    public string? AdminPassword { get; set; }

    public MikrotikWanConfiguration Wan { get; set; } = new();

    public MikrotikLanConfiguration Lan { get; set; } = new();

    public MikrotikLteConfiguration Lte { get; set; } = new();

    public MikrotikVpnConfiguration Vpn { get; set; } = new();

    /// <summary>
    /// On a shared site network the WAN port is a bridge port, so the DHCP client must run on the bridge.
    /// </summary>
    public string WanAddressInterface => Lan.Mode == LanMode.SharedSiteNetwork ? Lan.BridgeName : Wan.Interface;

    public MikrotikValidationResult Validate() => MikrotikConfigurationValidator.Validate(this);
}

public sealed class MikrotikWanConfiguration
{
    public string Interface { get; set; } = "ether1";

    /// <summary>IPv4 hosts the failover pings through the WAN; the first is also watched by netwatch.</summary>
    public IList<string> CheckHosts { get; set; } = [];
}

public sealed class MikrotikLanConfiguration
{
    public LanMode Mode { get; set; } = LanMode.OwnPorts;

    public string BridgeName { get; set; } = "bridge";

    public IList<string> Ports { get; set; } = ["ether2", "ether3", "ether4", "ether5"];

    /// <summary>The router's LAN address with its prefix; unused on a shared site network.</summary>
    public string Address { get; set; } = "192.168.88.1/24";
}

public sealed class MikrotikLteConfiguration
{
    public LteMode Mode { get; set; } = LteMode.HiLink;

    public string Interface { get; set; } = "lte1";

    /// <summary>Null keeps the APN already set on the modem or stick.</summary>
    public string? Apn { get; set; }

    public string HiLinkAddress { get; set; } = HiLinkModem.DefaultAddress;
}

public sealed class MikrotikVpnConfiguration
{
    public string InterfaceName { get; set; } = "wg-raltevex";

    /// <summary>Null means no VPN.</summary>
    public string? HubEndpoint { get; set; }

    public int HubPort { get; set; } = 51820;

    public string? HubPublicKey { get; set; }

    /// <summary>The router's tunnel address with its prefix, e.g. "10.x.y.z/n".</summary>
    public string? Address { get; set; }

    /// <summary>The hub's network, routed through the tunnel.</summary>
    public string? AllowedAddress { get; set; }

    /// <summary>Null lets the router keep its key, or make a new one when the interface is created.</summary>
    public string? PrivateKey { get; set; }

    public string? PresharedKey { get; set; }

    /// <summary>A handshake older than this makes the watchdog resolve the hub endpoint again.</summary>
    public int HandshakeTimeoutSeconds { get; set; } = 180;
}
