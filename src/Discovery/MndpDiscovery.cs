/*
 * Sends MNDP requests and collects the announcements heard back within a time window, keeping one
 * entry per MAC address with the latest data for it. DiscoverAsync binds one UDP socket, starts
 * SendRequestsAsync on it in the background and reads datagrams until the window's token fires or
 * WaitFor accepts a neighbour. The sender shares the socket and the window token, so cancelling
 * the window stops both. Parse turns each datagram into a neighbour record, which the receive loop
 * completes with the source address and arrival interface.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// Finds MikroTik devices on the local links by the MikroTik Neighbor Discovery Protocol. It asks
/// as well as listens, because a router announces itself on its own only about once a minute.
/// </summary>
public sealed class MndpDiscovery
{
    /// <summary>
    /// A four-byte datagram: Parse reads fields only from offset 4 onward, so a copy of this
    /// request heard back yields no MAC and is skipped.
    /// </summary>
    private static readonly byte[] Request = new byte[4];
    private readonly ILogger _logger;

    public MndpDiscovery(ILogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>
    /// The time limits end the scan with whatever was heard; only <paramref name="cancellationToken"/> throws.
    /// </summary>
    public async Task<IReadOnlyList<MikrotikNeighbor>> DiscoverAsync(
        MndpDiscoveryOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new MndpDiscoveryOptions();
        bool ipv6 = options.UseIpv6;
        // One dual-mode socket hears both families, so a router is found whichever it answers on.
        using var socket = ipv6
            ? new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true }
            : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.EnableBroadcast = true;
        // The arrival interface is what scopes the neighbour's link-local address.
        socket.SetSocketOption(ipv6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        var any = ipv6 ? IPAddress.IPv6Any : IPAddress.Any;
        socket.Bind(new IPEndPoint(any, options.ListenPort));

        // On the dual-mode socket an IPv4 target is sent as its IPv4-mapped IPv6 form, since that
        // socket takes IPv6 endpoints.
        var targets = (options.TargetAddresses ?? DefaultTargets(options))
            .Select(a => new IPEndPoint(ipv6 && a.AddressFamily == AddressFamily.InterNetwork ? a.MapToIPv6() : a, options.TargetPort))
            .ToList();
        var found = new Dictionary<string, MikrotikNeighbor>();
        var buffer = new byte[65536];
        var remote = new IPEndPoint(any, 0);

        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Duration applies only without WaitFor and when it is shorter than MaxDuration; otherwise
        // MaxDuration does. Example: Duration 5s and MaxDuration 30s give 5s without WaitFor and
        // 30s with it.
        window.CancelAfter(options.WaitFor is null && options.Duration < options.MaxDuration ? options.Duration : options.MaxDuration);
        var sending = SendRequestsAsync(socket, targets, options.RequestInterval, window.Token);
        try
        {
            while (true)
            {
                var result = await socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, remote, window.Token).ConfigureAwait(false);
                if (Parse(buffer.AsSpan(0, result.ReceivedBytes)) is not { } parsed) continue;
                var source = ((IPEndPoint)result.RemoteEndPoint).Address;
                // This index comes from the packet information enabled on the socket, and the name
                // is looked up from it.
                int index = result.PacketInformation.Interface;
                var neighbor = parsed with
                {
                    SourceAddress = source.IsIPv4MappedToIPv6 ? source.MapToIPv4() : source,
                    LocalInterfaceIndex = index,
                    LocalInterfaceName = LocalSubnets.InterfaceName(index),
                    LastSeen = DateTimeOffset.Now,
                };
                // Keyed by MAC, so a router heard twice, such as once over each address family, is
                // kept once with its latest announcement.
                found[neighbor.MacAddressText] = neighbor;
                _logger.LogDebug("MNDP announcement: {Neighbor}", neighbor);
                // A null WaitFor or a false result keeps listening.
                if (options.WaitFor?.Invoke(neighbor) == true) break;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The listening window is over.
        }
        finally
        {
            // Cancelling here also stops the sender when the loop ended through WaitFor. Awaiting
            // it before returning means the socket is disposed only after the sender has stopped
            // using it.
            window.Cancel();
            await sending.ConfigureAwait(false);
        }
        return found.Values.ToList();
    }

    private async Task SendRequestsAsync(Socket socket, List<IPEndPoint> targets, TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                foreach (var target in targets)
                {
                    try
                    {
                        await socket.SendToAsync(Request, SocketFlags.None, target, cancellationToken).ConfigureAwait(false);
                    }
                    catch (SocketException ex)
                    {
                        // An interface that cannot send (no route, no address) must not end the scan.
                        _logger.LogDebug(ex, "MNDP request to {Target} failed", target);
                    }
                }
                // A cancelled delay throws OperationCanceledException, which the outer catch turns
                // into a normal end of the task.
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The scan is over; DiscoverAsync decides whether that is an error.
        }
    }

    /// <summary>
    /// Link-local multicast needs a scope, so ff02::1 is sent once per interface.
    /// </summary>
    private static IEnumerable<IPAddress> DefaultTargets(MndpDiscoveryOptions options)
    {
        // The IPv4 limited broadcast is always a target; the IPv6 multicast targets are added only
        // with UseIpv6.
        yield return IPAddress.Broadcast;
        if (!options.UseIpv6) yield break;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || !nic.Supports(NetworkInterfaceComponent.IPv6)) continue;
            var properties = nic.GetIPProperties();
            // Unless UseInterfacesWithoutIpv4 is set, an interface needs an IPv4 unicast address
            // to be asked over IPv6.
            if (!options.UseInterfacesWithoutIpv4
                && !properties.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork)) continue;
            // The scope ID is the interface's IPv6 index, which picks the link the multicast
            // leaves on.
            yield return new IPAddress(IPAddress.Parse("ff02::1").GetAddressBytes(), properties.GetIPv6Properties().Index);
        }
    }

    /// <summary>
    /// Null for anything that is not an announcement, including our own requests, which every
    /// listener on the link hears too.
    /// </summary>
    internal static MikrotikNeighbor? Parse(ReadOnlySpan<byte> data)
    {
        PhysicalAddress? mac = null;
        string? identity = null, version = null, platform = null, softwareId = null, board = null, routerInterface = null;
        TimeSpan? uptime = null;
        IPAddress? ipv4 = null, ipv6 = null;
        // After a four-byte header the data is a run of fields, each a big-endian type and length
        // followed by its value. Example: 00 01 00 06 at offset 4 and six bytes give the MAC, and
        // i moves to 14. The loop stops once fewer than four bytes remain or a value runs past the
        // end, keeping what was read so far.
        for (int i = 4; i + 4 <= data.Length;)
        {
            int type = BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
            i += 4;
            if (i + length > data.Length) break;
            var value = data.Slice(i, length);
            i += length;
            switch (type)
            {
                // Fields of an unexpected length are ignored, so a type 1 field without six bytes
                // leaves the MAC unset.
                case 1 when length == 6: mac = new PhysicalAddress(value.ToArray()); break;
                case 5: identity = Encoding.UTF8.GetString(value); break;
                case 7: version = Encoding.UTF8.GetString(value); break;
                case 8: platform = Encoding.UTF8.GetString(value); break;
                // The uptime value is little-endian, unlike the field headers.
                case 10 when length == 4: uptime = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32LittleEndian(value)); break;
                case 11: softwareId = Encoding.UTF8.GetString(value); break;
                case 12: board = Encoding.UTF8.GetString(value); break;
                case 15 when length == 16: ipv6 = new IPAddress(value); break;
                case 16: routerInterface = Encoding.UTF8.GetString(value); break;
                case 17 when length == 4: ipv4 = new IPAddress(value); break;
            }
        }
        // Without a MAC there is nothing to key the neighbour by, so the datagram is dropped.
        return mac is null ? null : new MikrotikNeighbor
        {
            MacAddress = mac,
            Identity = identity,
            Version = version,
            Platform = platform,
            Board = board,
            SoftwareId = softwareId,
            Uptime = uptime,
            RouterInterface = routerInterface,
            Ipv4Address = ipv4,
            Ipv6Address = ipv6,
        };
    }
}
