using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using RalteVex.Mikrotik.Discovery;
using RouterStandIn;

namespace RalteVex.Mikrotik.Tests;

/// <summary>MNDP discovery, aimed at the stand-in on 127.0.0.1 instead of the broadcast address.</summary>
public class DiscoveryTests
{
    /// <summary>
    /// ListenPort 0 lets the OS pick a free local port. With a 100 ms RequestInterval, a 0.6 s
    /// Duration sends several requests, which is what makes the single-result check below
    /// meaningful.
    /// </summary>
    private static MndpDiscoveryOptions Options(int port, double seconds) => new()
    {
        TargetAddresses = [IPAddress.Loopback],
        TargetPort = port,
        ListenPort = 0,
        Duration = TimeSpan.FromSeconds(seconds),
        RequestInterval = TimeSpan.FromMilliseconds(100),
    };

    [Fact]
    public async Task DiscoveryFindsTheRouterOnceAndTheScannerLogsIn()
    {
        using var standIn = StandIn.Start();
        var neighbors = await new MndpDiscovery().DiscoverAsync(Options(standIn.MndpPort, 0.6));

        var router = Assert.Single(neighbors);
        var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        Assert.Equal((TestRouter.Mac, "branch-gw", "7.15.3 (stable)", "MikroTik", "RB4011iGS+", "X7KQ-9MZD", "ether2"),
            (router.MacAddressText, router.Identity, router.Version, router.Platform, router.Board, router.SoftwareId, router.RouterInterface));
        Assert.Equal(TimeSpan.FromSeconds(93784), router.Uptime);
        Assert.Equal((IPAddress.Loopback, IPAddress.Loopback), (router.Ipv4Address, router.SourceAddress));
        // The neighbour records which local interface the reply came in on; for loopback traffic
        // this must match the OS loopback interface's IPv4 index and name.
        Assert.Equal((loopback.GetIPProperties().GetIPv4Properties().Index, loopback.Name), (router.LocalInterfaceIndex, router.LocalInterfaceName));
        Assert.Equal(IPAddress.Loopback, router.GetConnectionCandidates()[0]);

        // KnownMac is the MAC discovery just reported, so the scanner is expected to accept this
        // neighbour as the intended device.
        var options = new MikrotikLoginScanOptions { Port = standIn.ApiPort, KnownMac = TestRouter.Mac };
        options.Credentials.Add(new MikrotikCredentials(TestRouter.User, TestRouter.Password));
        await using var client = (await new MikrotikLoginScanner().FindAsync(neighbors, options)).Client;
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task WaitForEndsTheScanEarlyOrAtMaxDuration()
    {
        using var standIn = StandIn.Start();
        var options = Options(standIn.MndpPort, 10);
        options.WaitFor = n => n.MacAddressText == TestRouter.Mac;
        var clock = Stopwatch.StartNew();
        Assert.Single(await new MndpDiscovery().DiscoverAsync(options));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3));

        // A predicate that never matches keeps the scan going past the 0.2 s Duration until
        // MaxDuration; the 0.9 s bound leaves room for timer granularity below the 1 s limit.
        options = Options(standIn.MndpPort, 0.2);
        options.WaitFor = _ => false;
        options.MaxDuration = TimeSpan.FromSeconds(1);
        clock.Restart();
        Assert.Single(await new MndpDiscovery().DiscoverAsync(options));
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.9));

        // Aiming at the API port means no MNDP responder answers, so the scan simply times out
        // with an empty list.
        var silent = Options(standIn.ApiPort, 0.3);
        Assert.Empty(await new MndpDiscovery().DiscoverAsync(silent));
    }

    [Fact]
    public void AnnouncementsSkipUnknownTypesAndNeedAMac()
    {
        // Each entry after the header is a two-byte type, a two-byte length and the value, as the
        // identity entry shows: type 5, length 2, then "gw".
        byte[] header = [0, 0, 0, 1];
        byte[] unknown = [0, 99, 0, 2, 0xAB, 0xCD];
        // The uptime value is read little-endian: 0x0E10 is 3600, which the assertion below checks
        // as one hour.
        byte[] uptime = [0, 10, 0, 4, 0x10, 0x0E, 0, 0];
        byte[] identity = [0, 5, 0, 2, (byte)'g', (byte)'w'];
        byte[] mac = [0, 1, 0, 6, 0x4C, 0x5E, 0x0C, 1, 2, 3];

        // Type 99 is placed first so the parser must step over it using its length instead of
        // failing or misreading the entries that follow.
        var parsed = MndpDiscovery.Parse([.. header, .. unknown, .. uptime, .. identity, .. mac]);
        Assert.NotNull(parsed);
        Assert.Equal(("4C:5E:0C:01:02:03", "gw", TimeSpan.FromSeconds(3600)), (parsed.MacAddressText, parsed.Identity, parsed.Uptime));
        // Without the MAC entry the same announcement yields null, so a MAC is required for a
        // neighbour to exist.
        Assert.Null(MndpDiscovery.Parse([.. header, .. uptime, .. identity]));
        Assert.Null(MndpDiscovery.Parse(new byte[4]));
    }
}
