using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RalteVex.Mikrotik.Configuration;

/// <summary>
/// IPv4 prefix helpers written by hand because <see cref="IPAddress.TryParse(string?, out IPAddress?)"/>
/// also accepts shorthand such as "10.1" or "0x0a.0.0.1", which RouterOS rows would not take.
/// </summary>
public static class Ipv4Prefix
{
    /// <summary>False for any non-IPv4 address, so an IPv6 address never matches an IPv4 subnet.</summary>
    public static bool SameNetwork(IPAddress a, IPAddress b, int prefixLength)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentOutOfRangeException.ThrowIfNegative(prefixLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLength, 32);
        if (a.AddressFamily != AddressFamily.InterNetwork || b.AddressFamily != AddressFamily.InterNetwork) return false;
        // A shift by 32 is a no-op in C#, so /0 needs its own mask.
        uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
        return (ToUInt32(a) & mask) == (ToUInt32(b) & mask);
    }

    public static bool TryParse(string? text, out IPAddress address, out int prefixLength)
    {
        address = IPAddress.None;
        prefixLength = 0;
        int slash = text?.IndexOf('/') ?? -1;
        if (slash < 0) return false;
        string length = text![(slash + 1)..];
        if (length.Length > 2
            || !int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
            || parsed > 32
            || !TryParseAddress(text[..slash], out address))
        {
            return false;
        }

        prefixLength = parsed;
        return true;
    }

    /// <summary>Only four decimal octets of one to three digits each.</summary>
    internal static bool TryParseAddress(string? text, out IPAddress address)
    {
        address = IPAddress.None;
        string[]? parts = text?.Split('.');
        if (parts is not { Length: 4 }) return false;
        var bytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            if (parts[i].Length > 3 || !byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i])) return false;
        }

        address = new IPAddress(bytes);
        return true;
    }

    private static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}
