using System.Text.Json;
using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Provisioning;
using RalteVex.Mikrotik.Status;
using RalteVex.Mikrotik.WireGuard;
using RouterStandIn;

namespace RalteVex.Mikrotik.Tests;

/// <summary>Applying packages to the stand-in router and reading back what it holds.</summary>
public class ProvisioningTests
{
    /// <summary>
    /// One hub key pair shared by every test, so the hub public key written into each package can
    /// be compared with what the router stores.
    /// </summary>
    private static readonly WireGuardKeyPair Hub = WireGuardKeys.GenerateKeyPair();

    private static MikrotikConfigurationPackage Package()
    {
        var package = new MikrotikConfigurationPackage();
        package.Wan.CheckHosts.Add("192.0.2.53");
        package.Wan.CheckHosts.Add("198.51.100.53");
        package.Lte.Apn = "internet.example";
        package.Vpn.HubEndpoint = "203.0.113.10";
        package.Vpn.HubPublicKey = Hub.PublicKey;
        package.Vpn.Address = "10.200.0.2/24";
        package.Vpn.AllowedAddress = "10.200.0.0/24";
        package.Vpn.PresharedKey = WireGuardKeys.GeneratePresharedKey();
        return package;
    }

    private static Task<MikrotikProvisioningResult> ApplyAsync(IMikrotikClient client, MikrotikConfigurationPackage package, MikrotikProvisioningOptions? options = null)
        => new MikrotikProvisioner().ApplyAsync(client, package, options);

    /// <summary>
    /// Single throws if the named step is missing or appears twice, so a renamed or duplicated step
    /// fails the test instead of returning a wrong status.
    /// </summary>
    private static ProvisioningStepStatus Step(MikrotikProvisioningResult result, string name) => result.Steps.Single(s => s.Name == name).Status;

    [Fact]
    public async Task APackageIsAppliedOnceAndThenChangesNothing()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var package = Package();
        var result = await ApplyAsync(client, package);
        Assert.True(result.Success, result.Error);
        // The first two steps are left out; every step after them must report Changed on a router
        // that has never been provisioned.
        Assert.All(result.Steps.Skip(2), s => Assert.Equal(ProvisioningStepStatus.Changed, s.Status));

        // Managed rows are found by their "raltevex:" comment, and Single makes a duplicated row
        // fail just as a missing one does.
        async Task<RouterOsRecord> One(string menu, string comment) => Assert.Single(await client.PrintAsync(menu, ("comment", comment)));
        Assert.Equal(RouterOsScripts.WanLeaseScript(), (await One("/ip/dhcp-client", "raltevex:wan-dhcp-ether1")).Get("script"));
        Assert.Equal("198.51.100.1", (await One("/ip/route", "raltevex:wan-check-198.51.100.53")).Get("gateway"));
        Assert.Equal("ping", (await One("/ip/route", "raltevex:wan-default-192.0.2.53")).Get("check-gateway"));
        Assert.Equal(RouterOsScripts.UplinkChangedScript(false), (await One("/tool/netwatch", "raltevex:wan-netwatch")).Get("down-script"));
        Assert.Equal("lte1", (await One("/ip/dhcp-client", "raltevex:lte")).Get("interface"));
        Assert.Equal(4, (await client.PrintAsync("/interface/bridge/port", ("bridge", "bridge"))).Count);
        Assert.Equal("192.168.88.1/24", (await One("/ip/address", "raltevex:lan")).Get("address"));
        Assert.Equal("lte1", (await One("/ip/firewall/nat", "raltevex:nat-lte1")).Get("out-interface"));
        // Index 0 is checked because the management rule must be the first rule in the input
        // chain.
        Assert.Equal("raltevex:mgmt-wan", (await client.PrintAsync("/ip/firewall/filter", ("chain", "input")))[0].Comment);
        Assert.Equal(Hub.PublicKey, (await One("/interface/wireguard/peers", RouterOsScripts.VpnPeerComment)).Get("public-key"));
        Assert.Single(await client.PrintAsync("/system/scheduler", ("name", RouterOsScripts.VpnWatchdogName)));

        var router = Assert.Single(await client.PrintAsync("/interface/wireguard"));
        // The hub peer returned to the caller must carry the public key derived from the private
        // key the router now holds, so the hub side can be configured to match it.
        Assert.Equal(WireGuardKeys.GetPublicKey(router.Get("private-key")!), result.VpnHubPeer.PublicKey);
        Assert.Equal(["10.200.0.2/32"], result.VpnHubPeer.AllowedIps);
        // Building a wg-quick config with the hub's own key and checking that the peer section
        // appears in it shows that the result can go straight into the hub's config.
        var config = WireGuardHubConfig.BuildWgQuickConfig(Hub.PrivateKey, "10.200.0.1/24", 51820, [result.VpnHubPeer]);
        Assert.Contains(result.VpnHubPeer.ToWgQuickSection(), config);

        // Applying the same package again must find every managed row already in place: zero
        // changes, and every step after the first two reports Unchanged.
        var again = await ApplyAsync(client, package);
        Assert.Equal(0, again.ChangeCount);
        Assert.All(again.Steps.Skip(2), s => Assert.Equal(ProvisioningStepStatus.Unchanged, s.Status));

        // Passing the package lets the status reader read back the managed WireGuard interface,
        // which should use the name the provisioner gave it.
        var status = await new MikrotikStatusReader().ReadAsync(client, package);
        Assert.Equal(("wg-raltevex", Hub.PublicKey), (status.Vpn.Interface, (await One("/interface/wireguard/peers", RouterOsScripts.VpnPeerComment)).Get("public-key")));
        Assert.Equal(MikrotikUplink.Primary, status.ActiveUplink);
    }

    [Fact]
    public async Task ADryRunReportsWhatTheRealRunThenDoes()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var package = Package();
        // The first apply brings the router to a known state, so the package edits below are the
        // only differences the dry run can report.
        await ApplyAsync(client, package);
        package.Wan.CheckHosts.RemoveAt(1);
        package.Wan.CheckHosts.Add("203.0.113.53");
        package.Lte.Mode = LteMode.Modem;
        package.Vpn.HandshakeTimeoutSeconds = 300;

        // Serialising every menu before and after the dry run shows that it wrote nothing at all
        // to the router.
        var before = JsonSerializer.Serialize(standIn.Router.Menus);
        var dry = await ApplyAsync(client, package, new MikrotikProvisioningOptions { DryRun = true });
        Assert.Equal(before, JsonSerializer.Serialize(standIn.Router.Menus));
        var real = await ApplyAsync(client, package);
        Assert.NotEmpty(real.Changes);
        // The real run must issue exactly the commands, in the same order, that the dry run
        // predicted.
        Assert.Equal(real.Changes.Select(c => c.Command), dry.Changes.Select(c => c.Command));
        // In modem mode the LTE interface is pointed at the managed APN profile.
        Assert.Equal("raltevex", standIn.Router.Rows("/interface/lte").Single()["apn-profiles"]);
    }

    [Fact]
    public async Task ASharedSiteNetworkMovesTheWanPortIntoTheBridge()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var package = Package();
        await ApplyAsync(client, package);
        package.Lan.Mode = LanMode.SharedSiteNetwork;
        // The session address is given with a prefix; the result reports it without one as the
        // address to reach the router at afterwards.
        var result = await ApplyAsync(client, package, new MikrotikProvisioningOptions { SessionRouterAddress = "192.0.2.250/24" });

        Assert.True(result.Success, result.Error);
        Assert.Equal("192.0.2.250", result.LanRouterAddress);
        // ether1 is now a bridge port, so the WAN DHCP client moves from ether1 to the bridge, and
        // the LAN address is replaced by the session address on the bridge.
        Assert.Single(await client.PrintAsync("/interface/bridge/port", ("interface", "ether1")));
        Assert.Single(await client.PrintAsync("/ip/dhcp-client", ("comment", "raltevex:wan-dhcp-bridge")));
        Assert.Empty(await client.PrintAsync("/ip/dhcp-client", ("comment", "raltevex:wan-dhcp-ether1")));
        Assert.Empty(await client.PrintAsync("/ip/address", ("comment", "raltevex:lan")));
        Assert.Equal("bridge", Assert.Single(await client.PrintAsync("/ip/address", ("comment", "raltevex:session"))).Get("interface"));
        // With ether1 inside the bridge, the WAN management rule has to match on in-bridge-port
        // instead of an interface.
        Assert.Equal("ether1", Assert.Single(await client.PrintAsync("/ip/firewall/filter", ("comment", "raltevex:mgmt-wan"))).Get("in-bridge-port"));
    }

    [Fact]
    public async Task ALanSwitchWithoutReplyAsksForAReconnect()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var package = Package();
        package.Lan.Mode = LanMode.SharedSiteNetwork;
        package.Lan.Ports = ["ether2", "ether3"];
        // The 2 s delay on bridge-port add outlasts the 200 ms LanSwitchReplyTimeout, standing in
        // for a reply lost when the management path moves.
        standIn.Router.ReplyDelays["/interface/bridge/port/add"] = TimeSpan.FromSeconds(2);
        var result = await ApplyAsync(client, package, new MikrotikProvisioningOptions
        {
            SessionRouterAddress = "192.0.2.250/24",
            LanSwitchReplyTimeout = TimeSpan.FromMilliseconds(200),
        });

        // The lost reply is not treated as a plain failure: lan counts as Changed, the later
        // firewall and vpn steps are NotRun, and the error names the address to reconnect at,
        // while Success stays false.
        Assert.True(result.ReconnectRequired);
        Assert.Equal(ProvisioningStepStatus.Changed, Step(result, "lan"));
        Assert.Equal([ProvisioningStepStatus.NotRun, ProvisioningStepStatus.NotRun], [Step(result, "firewall"), Step(result, "vpn")]);
        Assert.Contains("192.0.2.250", result.Error);
        Assert.False(result.Success);
    }

    [Fact]
    public async Task MissingFeaturesSkipAndARefusedStepStopsTheRun()
    {
        using var standIn = StandIn.Start();
        await using var client = await TestRouter.ConnectAsync(standIn);
        var package = Package();
        await ApplyAsync(client, package);

        // Removing lte1, reporting RouterOS 6 and dropping the WireGuard menu make the lte and vpn
        // steps Skipped rather than Failed, and the run still succeeds with three warnings.
        standIn.Router.Menus["/interface"].RemoveAll(r => r["name"] == "lte1");
        standIn.Router.Menus["/system/resource"][0]["version"] = "6.49.10";
        standIn.Router.Menus.Remove("/interface/wireguard");
        var old = await ApplyAsync(client, package, new MikrotikProvisioningOptions { AllowManagementOverWan = true });
        Assert.True(old.Success, old.Error);
        Assert.Equal([ProvisioningStepStatus.Skipped, ProvisioningStepStatus.Skipped], [Step(old, "lte"), Step(old, "vpn")]);
        Assert.Equal(3, old.Warnings.Count);
        // After the skip, no NAT rule for the vanished lte1 remains, and AllowManagementOverWan
        // leaves no management filter rule.
        Assert.Empty(await client.PrintAsync("/ip/firewall/nat", ("out-interface", "lte1")));
        Assert.Empty(await client.PrintAsync("/ip/firewall/filter", ("comment", "raltevex:mgmt-wan")));

        // With the netwatch menu gone, the wan step cannot write its rows; it fails, every step
        // after the third is NotRun, and the error starts with the failing step's name.
        standIn.Router.Menus.Remove("/tool/netwatch");
        var refused = await ApplyAsync(client, package);
        Assert.Equal(ProvisioningStepStatus.Failed, Step(refused, "wan"));
        Assert.All(refused.Steps.Skip(3), s => Assert.Equal(ProvisioningStepStatus.NotRun, s.Status));
        Assert.StartsWith("wan: ", refused.Error);
    }
}
