using System.Net;
using System.Net.Sockets;
using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.Provisioning;
using RalteVex.Mikrotik.Status;
using RouterStandIn;

namespace RalteVex.Mikrotik.Tests;

/// <summary>The jobs that rest on one API session, against the stand-in router.</summary>
public class SessionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ConnectReadsTheDeviceAndPrintsWithAFilter(bool tls)
    {
        using var standIn = StandIn.Start();
        await using var client = await MikrotikClient.ConnectAsync(TestRouter.Options(standIn, tls: tls));
        Assert.Equal(("branch-gw", "RB4011iGS+", 7, 15), (client.Device.Identity, client.Device.Board, client.Device.Version.Major, client.Device.Version.Minor));
        // The filter is passed as a query pair, so only ethernet interfaces come back, in the
        // router's order.
        var ethers = await client.PrintAsync("/interface", ("type", "ether"));
        Assert.Equal(["ether1", "ether2", "ether3", "ether4", "ether5"], ethers.Select(r => r.Get("name")));
    }

    [Fact]
    public async Task RefusedLoginsAndCommandsThrowAndTheSessionGoesOn()
    {
        using var standIn = StandIn.Start();
        // A wrong password surfaces as MikrotikCommandException from the connect call itself.
        await Assert.ThrowsAsync<MikrotikCommandException>(() => TestRouter.ConnectAsync(standIn, "wrong"));
        await using var client = await TestRouter.ConnectAsync(standIn);
        // A trap for an unknown menu names the full command, print included, and leaves the
        // session usable for the refresh that follows.
        var trap = await Assert.ThrowsAsync<MikrotikCommandException>(() => client.PrintAsync("/no/such/menu"));
        Assert.Contains("/no/such/menu/print", trap.Message);
        Assert.Equal("branch-gw", (await client.RefreshDeviceInfoAsync()).Identity);
    }

    [Fact]
    public async Task ALateReplyClosesTheSession()
    {
        using var standIn = StandIn.Start();
        var options = TestRouter.Options(standIn);
        options.CommandTimeout = TimeSpan.FromMilliseconds(300);
        await using var client = await MikrotikClient.ConnectAsync(options);
        // The 2 s reply delay outlasts the 300 ms CommandTimeout, so the command throws
        // TimeoutException and the client is left disconnected.
        standIn.Router.ReplyDelays["/ip/route/print"] = TimeSpan.FromSeconds(2);
        await Assert.ThrowsAsync<TimeoutException>(() => client.PrintAsync("/ip/route"));
        Assert.False(client.IsConnected);

        await using var other = await TestRouter.ConnectAsync(standIn);
        // Cancelling a command through its token also closes the session, not just that one
        // command.
        using var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => other.ExecuteAsync(new RouterOsCommand("/ip/route/print"), cancelled.Token));
        Assert.False(other.IsConnected);
    }

    [Fact]
    public async Task StatusReadsWanLteUplinkAndVpn()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var status = await new MikrotikStatusReader().ReadAsync(client);
        Assert.Equal(new MikrotikWanStatus("ether1", true, "bound", "198.51.100.23/24", "198.51.100.1"), status.Wan);
        Assert.Equal((true, "registered", -95, 12, "100.64.12.1"), (status.Lte.Detected, status.Lte.RegistrationStatus, status.Lte.Rsrp, status.Lte.Sinr, status.Lte.Gateway));
        // The active gateway is written as address%interface, and the primary WAN is the active
        // uplink.
        Assert.Equal((MikrotikUplink.Primary, "198.51.100.1%ether1"), (status.ActiveUplink, status.ActiveGateway));
        // A 65 s old handshake still counts as connected.
        Assert.Equal(("wg-raltevex", "10.200.0.2/24", "203.0.113.10:51820", TimeSpan.FromSeconds(65), true),
            (status.Vpn.Interface, status.Vpn.Address, status.Vpn.Endpoint, status.Vpn.LastHandshake, status.Vpn.IsConnected));
    }

    [Fact]
    public async Task PortsReadInOrderAndPoeRestartsOnlyWherePowered()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var ports = await MikrotikPorts.ReadAsync(client);
        Assert.Equal(["ether1", "ether2", "ether3", "ether4", "ether5"], ports.Select(p => p.Name));
        var ether2 = ports[1];
        // ether2 carries its link rate, bridge membership, comment and two attached devices, with
        // address and host name resolved per device.
        Assert.Equal(("1Gbps", "bridge", "office switch", 2), (ether2.Rate, ether2.Bridge, ether2.Comment, ether2.DeviceCount));
        Assert.Equal(["192.0.2.10"], ether2.Devices[0].Addresses);
        Assert.Equal("printer-hall", ether2.Devices[0].HostName);
        Assert.Equal(new MikrotikPoeStatus("auto-on", "powered-on", 3.2), ports[3].Poe);
        // ether5 reports no rate.
        Assert.Null(ports[4].Rate);

        // Only a port whose PoE is powered on can be power-cycled; ether5 and ether1 throw
        // MikrotikException.
        Assert.Contains("ether4", await MikrotikPorts.PowerCycleAsync(client, "ether4", TimeSpan.FromSeconds(90)));
        await Assert.ThrowsAsync<MikrotikException>(() => MikrotikPorts.PowerCycleAsync(client, "ether5", TimeSpan.FromSeconds(5)));
        await Assert.ThrowsAsync<MikrotikException>(() => MikrotikPorts.PowerCycleAsync(client, "ether1", TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task ScannerLogsInWithTheSecondCredentialAfterTheFirstIsRejected()
    {
        using var standIn = StandIn.Start();
        // The known MAC is given in lower-case dashed form.
        var options = new MikrotikLoginScanOptions { Port = standIn.ApiPort, KnownMac = "00-00-5e-00-53-01" };
        options.Credentials.Add(new MikrotikCredentials("admin", "old"));
        options.Credentials.Add(new MikrotikCredentials(TestRouter.User, TestRouter.Password));
        var result = await new MikrotikLoginScanner().FindAsync([TestRouter.Neighbor()], options);
        await using var client = result.Client;
        // Each credential is tried in order against the same address, and every try is recorded,
        // the rejected one included.
        Assert.Equal([MikrotikLoginOutcome.AuthenticationFailed, MikrotikLoginOutcome.Success], result.Attempts.Select(a => a.Outcome));
        Assert.Equal("127.0.0.1", result.Attempts[1].Address);
    }

    [Fact]
    public async Task ScannerSaysWhyNoRouterWasFound()
    {
        using var standIn = StandIn.Start();
        var options = new MikrotikLoginScanOptions { Port = standIn.ApiPort };
        options.Credentials.Add(new MikrotikCredentials("admin", "wrong"));
        // With only a rejected credential the scanner throws MikrotikDeviceNotFoundException,
        // which still lists the single attempt.
        var rejected = await Assert.ThrowsAsync<MikrotikDeviceNotFoundException>(() => new MikrotikLoginScanner().FindAsync([TestRouter.Neighbor()], options));
        Assert.Equal(MikrotikLoginOutcome.AuthenticationFailed, Assert.Single(rejected.Attempts).Outcome);

        options.Credentials[0] = new MikrotikCredentials(TestRouter.User, TestRouter.Password);
        // With a working credential but a different known MAC, the attempt is recorded as
        // WrongDevice.
        options.KnownMac = "00:00:5E:00:53:10";
        var other = await Assert.ThrowsAsync<MikrotikDeviceNotFoundException>(() => new MikrotikLoginScanner().FindAsync([TestRouter.Neighbor()], options));
        Assert.Equal(MikrotikLoginOutcome.WrongDevice, Assert.Single(other.Attempts).Outcome);

        // Something answers on the port, but not in the RouterOS API.
        using var web = new TcpListener(IPAddress.Loopback, 0);
        web.Start();
        // The listener reads one request and answers with an HTTP error, so the port is open but
        // the reply is not RouterOS API.
        _ = Task.Run(async () =>
        {
            using var socket = await web.AcceptSocketAsync();
            await socket.ReceiveAsync(new byte[100]);
            await socket.SendAsync("HTTP/1.0 400 Bad Request\r\n\r\n"u8.ToArray());
        });
        options.Port = ((IPEndPoint)web.LocalEndpoint).Port;
        // KnownMac is cleared so the WrongDevice outcome below can only come from the non-API
        // reply, not from a MAC mismatch.
        options.KnownMac = null;
        var answer = await Assert.ThrowsAsync<MikrotikDeviceNotFoundException>(() => new MikrotikLoginScanner().FindAsync([TestRouter.Neighbor()], options));
        Assert.Equal(MikrotikLoginOutcome.WrongDevice, Assert.Single(answer.Attempts).Outcome);
    }

    [Fact]
    public async Task ProvisioningChangesAndVerifiesThePassword()
    {
        using var standIn = StandIn.Start();
        var package = new MikrotikConfigurationPackage { AdminPassword = "N3w-admin-pw" };
        package.Wan.CheckHosts.Add("192.0.2.53");
        await using (var client = await TestRouter.ConnectAsync(standIn))
        {
            // The dry run plans the password change with the value masked, reports PasswordChanged
            // as false, and leaves the stored password as it was.
            var dry = await new MikrotikProvisioner().ApplyAsync(client, package, new MikrotikProvisioningOptions { DryRun = true });
            var change = Assert.Single(dry.Changes, c => c.Step == "password");
            Assert.Equal("/user set *1 password=***", change.Command);
            Assert.False(dry.PasswordChanged);
            Assert.Equal(TestRouter.Password, standIn.Router.Rows("/user")[0]["password"]);

            var result = await new MikrotikProvisioner().ApplyAsync(client, package);
            Assert.True(result.PasswordChanged);
            Assert.Equal(ProvisioningStepStatus.Changed, result.Steps.Single(s => s.Name == "password").Status);
        }

        // After the change the old password is refused, and the new one logs in.
        await Assert.ThrowsAsync<MikrotikCommandException>(() => TestRouter.ConnectAsync(standIn));
        await using var again = await TestRouter.ConnectAsync(standIn, "N3w-admin-pw");
        var second = await new MikrotikProvisioner().ApplyAsync(again, package);
        // Provisioning again with the same password finds nothing to change for the password step.
        Assert.Equal(ProvisioningStepStatus.Unchanged, second.Steps.Single(s => s.Name == "password").Status);

        package.Wan.CheckHosts.Clear();
        // With no WAN check hosts the package fails validation, and ApplyAsync throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new MikrotikProvisioner().ApplyAsync(again, package));
    }
}
