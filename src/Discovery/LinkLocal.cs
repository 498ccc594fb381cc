using System.Net;
using System.Net.NetworkInformation;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// Deriving a MikroTik device's IPv6 link-local address from its MAC address.
/// </summary>
public static class LinkLocal
{
    /// <summary>
    /// Derives the MAC-based (EUI-64) link-local address in <c>fe80::/64</c>.
    /// </summary>
    /// <remarks>
    /// The interface identifier is <c>[b0 xor 0x02, b1, b2, 0xFF, 0xFE, b3, b4, b5]</c>.
    /// </remarks>
    public static IPAddress FromMac(PhysicalAddress mac)
    {
        // Any length but six bytes is rejected, so an EUI-64 or empty MAC never yields an address.
        var bytes = mac.GetAddressBytes();
        if (bytes.Length != 6)
            throw new ArgumentException("A 48-bit MAC address is required.", nameof(mac));

        // Flipping bit 0x02 of the first byte inverts the universal/local bit; 00:11:22:33:44:55
        // gives fe80::211:22ff:fe33:4455.
        return new IPAddress(new byte[]
        {
            0xFE, 0x80, 0, 0,
            0, 0, 0, 0,
            (byte)(bytes[0] ^ 0x02), bytes[1], bytes[2], 0xFF,
            0xFE, bytes[3], bytes[4], bytes[5],
        });
    }

    /// <summary>Parses a MAC address from its twelve hex digits, whatever separators it is written with.</summary>
    public static PhysicalAddress ParseMac(string mac)
    {
        // Non-hex characters are dropped, so "00-11-22-33-44-55", "0011.2233.4455" and
        // "001122334455" all parse the same.
        string hex = string.Concat(mac.Where(Uri.IsHexDigit));
        if (hex.Length != 12)
            throw new FormatException($"'{mac}' is not a MAC address.");
        return new PhysicalAddress(Convert.FromHexString(hex));
    }
}
