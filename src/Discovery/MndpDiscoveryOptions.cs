using System.Net;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// How a discovery scan listens and asks.
/// </summary>
public sealed class MndpDiscoveryOptions
{
    /// <summary>
    /// How long to listen.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long to go between requests.
    /// </summary>
    public TimeSpan RequestInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The local port to listen on.
    /// </summary>
    public int ListenPort { get; set; } = 5678;

    /// <summary>
    /// The port a request is sent to.
    /// </summary>
    public int TargetPort { get; set; } = 5678;

    /// <summary>
    /// Where to send requests instead of the default broadcast and multicast destinations.
    /// </summary>
    public IReadOnlyList<IPAddress>? TargetAddresses { get; set; }

    /// <summary>
    /// Whether to listen on IPv6 and request over it, at all.
    /// </summary>
    public bool UseIpv6 { get; set; } = true;

    /// <summary>
    /// Whether to request over interfaces the operating system reports with no IPv4 at all.
    /// </summary>
    public bool UseInterfacesWithoutIpv4 { get; set; } = true;

    /// <summary>
    /// Optional condition a discovered neighbour is tested against.
    /// </summary>
    public Func<MikrotikNeighbor, bool>? WaitFor { get; set; }

    /// <summary>
    /// The upper limit on the whole scan.
    /// </summary>
    public TimeSpan MaxDuration { get; set; } = TimeSpan.FromSeconds(35);
}
