using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RalteVex.Mikrotik.Configuration;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// What this machine's own operating system reports about its network interfaces.
/// </summary>
internal static class LocalSubnets
{
    /// <summary>
    /// True where <paramref name="address"/> lies within an IPv4 subnet of an interface that is up.
    /// </summary>
    public static bool IsOnLink(IPAddress address)
    {
        try
        {
            // The interface list is read again on every call; it is never cached, so a link
            // brought up since the last call counts at once.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    // A prefix outside 1 to 32 cannot describe an IPv4 subnet and is passed over.
                    if (unicast.PrefixLength is <= 0 or > 32) continue;
                    // The first match across all up interfaces wins, so an address on any local
                    // subnet counts as on link.
                    if (Ipv4Prefix.SameNetwork(unicast.Address, address, unicast.PrefixLength)) return true;
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No interfaces to consult: treat the address as not on link.
        }
        // A down interface never matches, even where its subnet would contain the address.
        return false;
    }

    /// <summary>The operating system's name for the interface with this index.</summary>
    public static string? InterfaceName(int index)
    {
        // Zero and negative indexes are not real interface indexes, which is why MikrotikNeighbor
        // treats LocalInterfaceIndex 0 as unknown.
        if (index <= 0) return null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface may carry one index for IPv4 and another for IPv6, so both are
                // compared against the one given.
                var properties = nic.GetIPProperties();
                if (nic.Supports(NetworkInterfaceComponent.IPv4)
                    && properties.GetIPv4Properties()?.Index == index)
                    return nic.Name;
                if (nic.Supports(NetworkInterfaceComponent.IPv6)
                    && properties.GetIPv6Properties()?.Index == index)
                    return nic.Name;
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            // Where the platform cannot list interfaces, the name is simply unknown, not an error.
            return null;
        }
        return null;
    }
}
