using System.Net;
using System.Net.Sockets;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.Lte;
using RalteVex.Mikrotik.Provisioning;
using RouterStandIn;

namespace RalteVex.Mikrotik.Tests;

/// <summary>The front door and the HiLink stick, against the stand-in.</summary>
public class ServiceTests
{
    private static MikrotikSetupRequest Request(StandIn standIn, int hiLinkPort)
    {
        var request = new MikrotikSetupRequest
        {
            Discovery = new MndpDiscoveryOptions
            {
                TargetAddresses = [IPAddress.Loopback],
                TargetPort = standIn.MndpPort,
                ListenPort = 0,
                Duration = TimeSpan.FromSeconds(0.5),
                RequestInterval = TimeSpan.FromMilliseconds(100),
            },
            Login = new MikrotikLoginScanOptions { Port = standIn.ApiPort },
        };
        request.Login.Credentials.Add(new MikrotikCredentials(TestRouter.User, TestRouter.Password));
        request.Package.Wan.CheckHosts.Add("192.0.2.53");
        request.Package.Lte.Apn = "internet.example";
        request.Package.Lte.HiLinkAddress = $"127.0.0.1:{hiLinkPort}";
        return request;
    }

    /// <summary>
    /// RedialPause is zero so a redial after changing the APN adds no wait to the test.
    /// </summary>
    private static HiLinkModem Modem(StandIn standIn) =>
        new($"127.0.0.1:{standIn.HiLinkPort}", new HiLinkModemOptions { RedialPause = TimeSpan.Zero });

    [Fact]
    public async Task SetupFindsTheRouterAppliesThePackageAndDialsTheApn()
    {
        using var standIn = StandIn.Start();
        // One call runs discovery, a single login attempt, provisioning, APN dialling and a final
        // status read.
        var result = await new MikrotikService().SetupAsync(Request(standIn, standIn.HiLinkPort));

        Assert.Equal("branch-gw", result.Device.Identity);
        Assert.Equal(MikrotikLoginOutcome.Success, Assert.Single(result.Attempts).Outcome);
        Assert.True(result.Provisioning.Success, result.Provisioning.Error);
        // The stick's current profile must now carry the package's APN, and the connection must be
        // up.
        Assert.True(result.Apn is { Changed: true, Status.Connected: true });
        Assert.Equal("internet.example", standIn.Stick.Profiles.Single(p => p.Index == standIn.Stick.CurrentProfile).Apn);
        Assert.Equal("198.51.100.23/24", result.Status?.Wan.Address);
    }

    [Fact]
    public async Task SetupOnlyWarnsOfAnUnreachableStickAndLeavesItAloneInADryRun()
    {
        using var standIn = StandIn.Start();
        // Binding to port 0 and then stopping the listener yields a port on which nothing is
        // listening.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // An unreachable stick does not fail the setup: provisioning still succeeds, Apn is null,
        // and a warning mentions the stick.
        var unreachable = await new MikrotikService().SetupAsync(Request(standIn, port));
        Assert.True(unreachable.Provisioning.Success);
        Assert.Null(unreachable.Apn);
        Assert.Contains(unreachable.Provisioning.Warnings, w => w.Contains("HiLink stick"));

        var request = Request(standIn, standIn.HiLinkPort);
        // In a dry run the stick is not touched at all, so it still holds only its one original
        // profile.
        request.Provisioning = new MikrotikProvisioningOptions { DryRun = true };
        var dry = await new MikrotikService().SetupAsync(request);
        Assert.Null(dry.Apn);
        Assert.Single(standIn.Stick.Profiles);
    }

    [Fact]
    public async Task EveryServiceCallReachesTheRouter()
    {
        using var standIn = StandIn.Start();
        var service = new MikrotikService();
        await using var client = await service.ConnectAsync(TestRouter.Options(standIn));
        Assert.Equal("branch-gw", (await service.GetStatusAsync(client)).Device.Identity);
        Assert.Equal(5, (await service.GetPortsAsync(client)).Count);
        // The returned message names the port, which shows that the request reached a PoE-capable
        // port.
        Assert.Contains("ether4", await service.PowerCyclePortAsync(client, "ether4", TimeSpan.FromSeconds(1)));
        var package = Request(standIn, standIn.HiLinkPort).Package;
        Assert.True((await service.ApplyConfigurationAsync(client, package)).Success);
        // Port 0 is passed only to build the discovery and login options; the HiLink address is
        // not used by FindAndLoginAsync.
        var options = Request(standIn, 0);
        Assert.Equal("branch-gw", (await service.FindAndLoginAsync(options.Login, options.Discovery)).Device.Identity);
    }

    [Fact]
    public async Task StickAddsTheManagedProfileAndThenLeavesItAsItIs()
    {
        using var standIn = StandIn.Start();
        using var modem = Modem(standIn);
        standIn.Stick.StaleTokens = 1;

        // The stick starts with one profile whose APN is "internet"; a new managed profile named
        // "raltevex" is added and selected, so there are two.
        var added = await modem.EnsureApnAsync("internet.example");
        Assert.Equal((true, "internet", "raltevex", true), (added.Changed, added.PreviousApn, added.ProfileName, added.Status.Connected));
        Assert.Equal(2, standIn.Stick.Profiles.Count);
        // Asking for the same APN again changes nothing.
        Assert.False((await modem.EnsureApnAsync("internet.example")).Changed);

        var status = await modem.ReadStatusAsync();
        Assert.Equal(("E3372h-320", "Example Mobile", "LTE", -95, true, true, "internet.example"),
            (status.DeviceName, status.Operator, status.NetworkType, status.Rsrp, status.SimReady, status.MobileData, status.Apn));
        // An APN starting with '-' or containing a space is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => modem.EnsureApnAsync("-bad apn"));
    }

    [Fact]
    public async Task StickEditsTheManagedProfileOrOnlyMovesTheDefault()
    {
        using var standIn = StandIn.Start();
        using var modem = Modem(standIn);
        // A managed profile already exists at index 2 with an old APN, so it is edited in place
        // instead of a third profile being added.
        standIn.Stick.Profiles.Add(new HiLinkProfile(2, "raltevex", "old.apn", false));

        var edited = await modem.EnsureApnAsync("new.apn");
        Assert.Equal(2, standIn.Stick.CurrentProfile);
        Assert.Equal(["internet", "new.apn"], standIn.Stick.Profiles.Select(p => p.Apn));
        // PreviousApn reports the APN that was active before, from the default profile at index 1,
        // not the managed profile's old value.
        Assert.Equal("internet", edited.PreviousApn);

        // "internet" already belongs to the default profile, so only the selection moves back to
        // index 1, and both profiles keep their APNs.
        var moved = await modem.EnsureApnAsync("internet");
        Assert.Equal(("Default", 1), (moved.ProfileName, standIn.Stick.CurrentProfile));
        Assert.Equal(["internet", "new.apn"], standIn.Stick.Profiles.Select(p => p.Apn));
    }
}
