using RalteVex.Mikrotik.Lte;
using RalteVex.Mikrotik.WireGuard;

namespace RalteVex.Mikrotik.Configuration;

/// <summary>
/// Checks a package before any command is sent, so a bad value never leaves a router half-configured.
/// </summary>
public static class MikrotikConfigurationValidator
{
    /// <summary>
    /// Collects every error and warning instead of stopping at the first, so one run reports all
    /// problems.
    /// </summary>
    public static MikrotikValidationResult Validate(MikrotikConfigurationPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        List<string> errors = [];
        List<string> warnings = [];
        var (wan, lan, lte, vpn) = (package.Wan, package.Lan, package.Lte, package.Vpn);

        // The overlap check runs only when a WAN interface is given. This rule also means Resolve
        // never adds the WAN port to the bridge twice.
        if (string.IsNullOrWhiteSpace(wan.Interface)) errors.Add("The WAN interface is empty.");
        else if (lan.Ports.Contains(wan.Interface)) errors.Add($"The WAN port '{wan.Interface}' is also listed as a LAN port.");
        if (!Ipv4Prefix.TryParse(lan.Address, out _, out _)) errors.Add($"The LAN address '{lan.Address}' is not an IPv4 address with a prefix (a.b.c.d/n).");
        // An empty list is an error, not a warning, because the failover has nothing to ping
        // without a host.
        if (wan.CheckHosts.Count == 0) errors.Add("No WAN check host is given; the failover needs at least one IPv4 host to ping.");
        foreach (string host in wan.CheckHosts)
        {
            if (!Ipv4Prefix.TryParseAddress(host, out _)) errors.Add($"The WAN check host '{host}' is not an IPv4 address.");
        }

        // Only null counts as "not given". Any other value, even an empty string, must pass
        // IsValidApn.
        if (lte.Apn is null) warnings.Add("No APN is given; the LTE link keeps the one already set.");
        else if (!HiLinkModem.IsValidApn(lte.Apn)) errors.Add($"The APN '{lte.Apn}' is not valid.");

        // VPN keys and the tunnel address are checked only when a hub endpoint is given. Without
        // one, bad values pass here, which is why Resolve checks the private key again.
        if (vpn.HubEndpoint is null)
        {
            warnings.Add("No VPN hub endpoint is given; no VPN is set up.");
        }
        else
        {
            if (vpn.HubPublicKey is null) errors.Add("No VPN hub public key is given.");
            else if (!IsKey(vpn.HubPublicKey)) errors.Add($"The VPN hub public key '{vpn.HubPublicKey}' is not a WireGuard key.");
            // The private and preshared keys may be left out; only a given one must be a valid
            // key.
            if (vpn.PrivateKey is not null && !IsKey(vpn.PrivateKey)) errors.Add("The VPN private key is not a WireGuard key.");
            if (vpn.PresharedKey is not null && !IsKey(vpn.PresharedKey)) errors.Add("The VPN preshared key is not a WireGuard key.");
            if (vpn.Address is null) errors.Add("No VPN tunnel address is given.");
            else if (!Ipv4Prefix.TryParse(vpn.Address, out _, out _)) errors.Add($"The VPN tunnel address '{vpn.Address}' is not an IPv4 address with a prefix (a.b.c.d/n).");
        }

        if (package.AdminPassword is null) warnings.Add("No admin password is given; the router's password is left as it is.");
        return new MikrotikValidationResult(errors, warnings);
    }

    /// <summary>Relies on <see cref="Validate"/> having passed; the VPN values stay null where none are given.</summary>
    internal static ResolvedPackage Resolve(MikrotikConfigurationPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        Ipv4Prefix.TryParse(package.Lan.Address, out var lanIp, out _);
        List<string> ports = [.. package.Lan.Ports];
        // In a shared site network the WAN port also becomes a bridge port.
        if (package.Lan.Mode == LanMode.SharedSiteNetwork) ports.Add(package.Wan.Interface);
        string? tunnelIp = Ipv4Prefix.TryParse(package.Vpn.Address, out var tunnel, out _) ? tunnel.ToString() : null;
        // Keys are only validated with a hub endpoint, so an unchecked one must not reach GetPublicKey.
        string? publicKey = IsKey(package.Vpn.PrivateKey) ? WireGuardKeys.GetPublicKey(package.Vpn.PrivateKey!) : null;
        return new ResolvedPackage(lanIp.ToString(), ports, tunnelIp is null ? [] : [tunnelIp + "/32"], publicKey);
    }

    private static bool IsKey(string? key) => key is not null && WireGuardKeys.IsValidKey(key);
}
