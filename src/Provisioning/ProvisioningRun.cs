using System.Globalization;
using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.WireGuard;
using Microsoft.Extensions.Logging;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// One application of a package: runs the steps in order through one
/// <see cref="RouterOsStateWriter"/>, so the change report of a dry run and of a real run are
/// made the same way. A failed step stops the run, since later steps build on earlier ones.
/// </summary>
internal sealed class ProvisioningRun
{
    private readonly IMikrotikClient _client;
    private readonly MikrotikConfigurationPackage _package;
    private readonly ResolvedPackage _resolved;
    private readonly MikrotikProvisioningOptions _options;
    private readonly MikrotikProvisioningResult _result;
    private readonly ILogger _logger;
    private readonly RouterOsStateWriter _writer;

    public ProvisioningRun(
        IMikrotikClient client,
        MikrotikConfigurationPackage package,
        ResolvedPackage resolved,
        MikrotikProvisioningOptions options,
        MikrotikProvisioningResult result,
        ILogger logger)
    {
        _client = client;
        _package = package;
        _resolved = resolved;
        _options = options;
        _result = result;
        _logger = logger;
        _writer = new RouterOsStateWriter(client.Api, options.DryRun, logger);
    }

    /// <summary>
    /// Set by a step after which the session cannot go on (the LAN switch cut it); the steps after
    /// it do not run.
    /// </summary>
    private bool _stop;

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Each step returns why it was skipped, or null when it ran.
        (string Name, Func<CancellationToken, Task<string?>> Run)[] steps =
        [
            ("device", DeviceAsync),
            ("password", PasswordAsync),
            ("wan", WanAsync),
            ("lte", LteAsync),
            ("lan", LanAsync),
            ("firewall", FirewallAsync),
            ("vpn", VpnAsync),
        ];

        foreach (var (name, run) in steps)
        {
            if (_stop)
            {
                _result.Steps.Add(new ProvisioningStepResult(name, ProvisioningStepStatus.NotRun, 0, null));
                continue;
            }

            _writer.Step = name;
            var before = _writer.Changes.Count;
            try
            {
                var skipped = await run(cancellationToken).ConfigureAwait(false);
                var count = _writer.Changes.Count - before;
                var status = skipped is not null ? ProvisioningStepStatus.Skipped
                    : count > 0 ? ProvisioningStepStatus.Changed
                    : ProvisioningStepStatus.Unchanged;
                _result.Steps.Add(new ProvisioningStepResult(name, status, count, skipped));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Provisioning step {Step} failed", name);
                _result.Steps.Add(new ProvisioningStepResult(name, ProvisioningStepStatus.Failed, _writer.Changes.Count - before, ex.Message));
                _result.Error = $"{name}: {ex.Message}";
                _stop = true;
            }
        }

        _result.Changes.AddRange(_writer.Changes);
        _result.Success = _result.Steps.All(s => s.Status is not (ProvisioningStepStatus.Failed or ProvisioningStepStatus.NotRun));
    }

    private async Task<string?> DeviceAsync(CancellationToken cancellationToken)
    {
        _result.Device = await _client.RefreshDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Sets the admin password of the session's user. With <see cref="MikrotikProvisioningOptions.VerifyNewPassword"/>
    /// a second login proves the router took it before the caller forgets the old one.
    /// </summary>
    private async Task<string?> PasswordAsync(CancellationToken cancellationToken)
    {
        var password = _package.AdminPassword;
        if (password is null)
        {
            return "No admin password given.";
        }

        var session = (_client as MikrotikClient)?.Options;
        if (session?.Password == password)
        {
            return null;
        }

        var user = (await _writer.PrintAsync("/user", cancellationToken, ("name", _client.Username)).ConfigureAwait(false)).FirstOrDefault()
            ?? throw new MikrotikException(_client.Host, $"The router has no user {_client.Username}.");
        await _writer.SetAsync("/user", user.Id, new Props { { "password", password } }, $"password of {_client.Username}", cancellationToken).ConfigureAwait(false);
        if (_options.DryRun)
        {
            return null;
        }

        _result.PasswordChanged = true;
        if (_options.VerifyNewPassword && session is not null)
        {
            await using var verified = await MikrotikClient.ConnectAsync(new MikrotikConnectionOptions
            {
                Host = session.Host,
                Username = session.Username,
                Password = password,
                Port = session.Port,
                UseTls = session.UseTls,
                ConnectTimeout = session.ConnectTimeout,
                CommandTimeout = session.CommandTimeout,
            }, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// The DHCP client adds no default route: the recursive routes through the check hosts carry
    /// it, so a link that is up while its upstream is dead still fails over to LTE.
    /// </summary>
    private async Task<string?> WanAsync(CancellationToken cancellationToken)
    {
        var wan = _package.WanAddressInterface;
        var dhcp = "raltevex:wan-dhcp-" + wan;
        await EnsureRowAsync("/ip/dhcp-client", "comment", dhcp, new Props
        {
            { "interface", wan },
            { "add-default-route", "no" },
            { "script", RouterOsScripts.WanLeaseScript() },
        }, $"WAN DHCP client on {wan}", cancellationToken).ConfigureAwait(false);
        await RemoveStaleAsync("/ip/dhcp-client", "raltevex:wan-dhcp-", [wan], "stale WAN DHCP client", cancellationToken).ConfigureAwait(false);

        var lease = (await _writer.PrintAsync("/ip/dhcp-client", cancellationToken, ("comment", dhcp)).ConfigureAwait(false)).FirstOrDefault(r => !r.IsDynamic);
        _result.WanStatus = lease?.Get("status");
        _result.WanAddress = lease?.Get("address");
        _result.WanGateway = lease?.Get("gateway");

        var hosts = _package.Wan.CheckHosts;
        foreach (var host in hosts)
        {
            await EnsureRowAsync("/ip/route", "comment", RouterOsScripts.WanCheckRoutePrefix + host, new Props { { "dst-address", host + "/32" }, { "scope", "10" } }, $"check route to {host}", cancellationToken, new Props { { "gateway", _result.WanGateway ?? wan } }).ConfigureAwait(false);
            await EnsureRowAsync("/ip/route", "comment", RouterOsScripts.WanDefaultRoutePrefix + host, new Props
            {
                { "dst-address", "0.0.0.0/0" },
                { "gateway", host },
                { "target-scope", "11" },
                { "check-gateway", "ping" },
                { "distance", "1" },
            }, $"default route via {host}", cancellationToken).ConfigureAwait(false);
        }

        await RemoveStaleAsync("/ip/route", RouterOsScripts.WanCheckRoutePrefix, hosts, "stale check route", cancellationToken).ConfigureAwait(false);
        await RemoveStaleAsync("/ip/route", RouterOsScripts.WanDefaultRoutePrefix, hosts, "stale default route", cancellationToken).ConfigureAwait(false);
        await EnsureRowAsync("/tool/netwatch", "comment", "raltevex:wan-netwatch", new Props
        {
            { "host", hosts[0] },
            { "up-script", RouterOsScripts.UplinkChangedScript(true) },
            { "down-script", RouterOsScripts.UplinkChangedScript(false) },
        }, $"uplink watch on {hosts[0]}", cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// LTE is the backup uplink: its default route has distance 2, so it carries traffic only
    /// while the WAN's routes are down.
    /// </summary>
    private async Task<string?> LteAsync(CancellationToken cancellationToken)
    {
        var lte = _package.Lte;
        _result.LteDetected = (await _writer.PrintAsync("/interface", cancellationToken, ("name", lte.Interface)).ConfigureAwait(false)).Count > 0;
        if (!_result.LteDetected)
        {
            var reason = $"The router has no LTE interface {lte.Interface}; there is no LTE backup.";
            _result.Warnings.Add(reason);
            return reason;
        }

        if (lte.Mode == LteMode.HiLink)
        {
            await EnsureRowAsync("/ip/dhcp-client", "comment", "raltevex:lte", new Props
            {
                { "interface", lte.Interface },
                { "add-default-route", "yes" },
                { "default-route-distance", "2" },
            }, $"LTE DHCP client on {lte.Interface}", cancellationToken).ConfigureAwait(false);
        }
        else if (lte.Apn is not null)
        {
            await EnsureRowAsync("/interface/lte/apn", "name", "raltevex", new Props
            {
                { "apn", lte.Apn },
                { "add-default-route", "yes" },
                { "default-route-distance", "2" },
            }, $"APN profile {lte.Apn}", cancellationToken).ConfigureAwait(false);
            await EnsureRowAsync("/interface/lte", "name", lte.Interface, new Props { { "apn-profiles", "raltevex" } }, $"APN profile of {lte.Interface}", cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// The WAN port joins or leaves the bridge last: that switch can cut this session, so the
    /// address to reconnect on is on the bridge and known before it.
    /// </summary>
    private async Task<string?> LanAsync(CancellationToken cancellationToken)
    {
        var lan = _package.Lan;
        var wan = _package.Wan.Interface;
        var shared = lan.Mode == LanMode.SharedSiteNetwork;
        await EnsureRowAsync("/interface/bridge", "name", lan.BridgeName, new Props(), $"bridge {lan.BridgeName}", cancellationToken).ConfigureAwait(false);
        foreach (var port in _resolved.BridgePorts.Where(p => p != wan))
        {
            await EnsureBridgePortAsync(port, cancellationToken).ConfigureAwait(false);
        }

        var session = _options.SessionRouterAddress;
        await EnsureAddressAsync("raltevex:lan", shared ? null : lan.Address, lan.BridgeName, cancellationToken).ConfigureAwait(false);
        await EnsureAddressAsync("raltevex:session", session, lan.BridgeName, cancellationToken).ConfigureAwait(false);
        _result.LanRouterAddress = shared ? (string.IsNullOrEmpty(session) ? _result.WanAddress : session)?.Split('/')[0] : _resolved.LanRouterIp;

        // The connection closes itself when the reply timeout fires, so a late reply cannot be
        // read as the next command's.
        using var reply = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        reply.CancelAfter(_options.LanSwitchReplyTimeout);
        try
        {
            if (shared)
            {
                await EnsureBridgePortAsync(wan, reply.Token).ConfigureAwait(false);
            }
            else
            {
                foreach (var row in (await _writer.PrintAsync("/interface/bridge/port", reply.Token, ("interface", wan)).ConfigureAwait(false)).Where(r => !r.IsDynamic))
                {
                    await _writer.RemoveAsync("/interface/bridge/port", row.Id, $"WAN port {wan} off the bridge", reply.Token).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or ObjectDisposedException or IOException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "The LAN switch cut the session to {Host}", _client.Host);
            _result.ReconnectRequired = true;
            _result.Error = $"lan: the LAN switch cut the session; reconnect on {_result.LanRouterAddress ?? "the router's new address"}.";
            _stop = true;
        }

        return null;
    }

    /// <summary>
    /// The management drop goes first in the input chain, since an earlier accept would let WAN
    /// traffic reach SSH and the API anyway.
    /// </summary>
    private async Task<string?> FirewallAsync(CancellationToken cancellationToken)
    {
        List<string> outs = [_package.WanAddressInterface];
        if (_result.LteDetected)
        {
            outs.Add(_package.Lte.Interface);
        }

        foreach (var iface in outs)
        {
            await EnsureRowAsync("/ip/firewall/nat", "comment", "raltevex:nat-" + iface, new Props
            {
                { "chain", "srcnat" },
                { "action", "masquerade" },
                { "out-interface", iface },
            }, $"masquerade out of {iface}", cancellationToken).ConfigureAwait(false);
        }

        await RemoveStaleAsync("/ip/firewall/nat", "raltevex:nat-", outs, "stale masquerade", cancellationToken).ConfigureAwait(false);

        // On a shared site network the WAN port is a bridge port, so packets come in on the bridge.
        // The field is matched too: a rule left with the other one would never match, so it goes.
        const string filter = "/ip/firewall/filter";
        var wan = _package.Wan.Interface;
        var field = _package.Lan.Mode == LanMode.SharedSiteNetwork ? "in-bridge-port" : "in-interface";
        var allow = _options.AllowManagementOverWan;
        foreach (var row in (await _writer.PrintAsync(filter, cancellationToken, ("comment", "raltevex:mgmt-wan")).ConfigureAwait(false)).Where(r => !r.IsDynamic && (allow || r.Get(field) != wan)))
        {
            await _writer.RemoveAsync(filter, row.Id, "old management drop", cancellationToken).ConfigureAwait(false);
        }

        if (allow)
        {
            return null;
        }

        var id = await _writer.EnsureAsync(filter, [("comment", "raltevex:mgmt-wan"), (field, wan)], new Props
        {
            { "comment", "raltevex:mgmt-wan" },
            { "chain", "input" },
            { "protocol", "tcp" },
            { "dst-port", "22,8728,8729" },
            { "action", "drop" },
            { field, wan },
        }, $"management drop on {wan}", cancellationToken).ConfigureAwait(false);
        var first = (await _writer.PrintAsync(filter, cancellationToken, ("chain", "input")).ConfigureAwait(false)).FirstOrDefault(r => !r.IsDynamic);
        if (first is not null && first.Id != id)
        {
            await _writer.MoveAsync(filter, id, first.Id, "management drop first in input", cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// Without a key in the package the router keeps the one it was given at creation, so a rerun
    /// never changes the public key the hub trusts.
    /// </summary>
    private async Task<string?> VpnAsync(CancellationToken cancellationToken)
    {
        var vpn = _package.Vpn;
        if (vpn.HubEndpoint is null)
        {
            return "No VPN hub endpoint given.";
        }

        var device = _result.Device!;
        if (!device.Version.IsAtLeast(7))
        {
            var reason = $"RouterOS {device.Version} has no WireGuard; the VPN is not set up.";
            _result.Warnings.Add(reason);
            return reason;
        }

        const string menu = "/interface/wireguard";
        var name = vpn.InterfaceName;
        var generated = vpn.PrivateKey is null ? WireGuardKeys.GeneratePrivateKey() : null;
        await EnsureRowAsync(menu, "name", name, new Props { { "comment", "raltevex:vpn" }, { "private-key", vpn.PrivateKey } },
            $"WireGuard interface {name}", cancellationToken, new Props { { "private-key", generated } }).ConfigureAwait(false);

        // The row holds the key the router uses; only a dry run's new interface has none yet.
        var publicKey = _resolved.VpnPublicKey
            ?? (await _writer.PrintAsync(menu, cancellationToken, ("name", name)).ConfigureAwait(false)).FirstOrDefault(r => !r.IsDynamic)?.Get("public-key")
            ?? WireGuardKeys.GetPublicKey(generated!);

        await EnsureAddressAsync("raltevex:vpn", vpn.Address, name, cancellationToken).ConfigureAwait(false);
        await EnsureRowAsync("/interface/wireguard/peers", "comment", RouterOsScripts.VpnPeerComment, new Props
        {
            { "interface", name },
            { "public-key", vpn.HubPublicKey },
            { "endpoint-address", vpn.HubEndpoint },
            { "endpoint-port", vpn.HubPort.ToString(CultureInfo.InvariantCulture) },
            { "allowed-address", vpn.AllowedAddress },
            { "persistent-keepalive", "25s" },
            { "preshared-key", vpn.PresharedKey },
        }, $"hub peer {vpn.HubEndpoint}", cancellationToken).ConfigureAwait(false);
        await EnsureRowAsync("/system/scheduler", "name", RouterOsScripts.VpnWatchdogName, new Props
        {
            { "interval", "1m" },
            { "on-event", RouterOsScripts.VpnWatchdogScript(vpn.HandshakeTimeoutSeconds) },
        }, "VPN watchdog", cancellationToken).ConfigureAwait(false);

        _result.VpnInterface = name;
        _result.VpnAddress = vpn.Address;
        _result.VpnPublicKey = publicKey;
        _result.VpnHubPeer = new WireGuardHubPeer(device.Identity ?? _client.Host, publicKey, vpn.PresharedKey ?? string.Empty, _resolved.VpnHubAllowedIps);
        return null;
    }

    /// <summary>An address row of ours: ensured when an address is given, else removed.</summary>
    private Task EnsureAddressAsync(string comment, string? address, string iface, CancellationToken cancellationToken) =>
        string.IsNullOrEmpty(address)
            ? RemoveStaleAsync("/ip/address", comment, [], "address", cancellationToken)
            : EnsureRowAsync("/ip/address", "comment", comment, new Props { { "address", address }, { "interface", iface } }, $"address {address} on {iface}", cancellationToken);

    private Task<string> EnsureBridgePortAsync(string port, CancellationToken cancellationToken) =>
        EnsureRowAsync("/interface/bridge/port", "interface", port, new Props { { "bridge", _package.Lan.BridgeName } }, $"port {port} on bridge {_package.Lan.BridgeName}", cancellationToken);

    /// <summary>
    /// Ensures the row keyed by <paramref name="key"/>; the key goes first into the desired values,
    /// so an add writes it and a later run finds the row again.
    /// </summary>
    private Task<string> EnsureRowAsync(string menu, string key, string value, Props desired, string description, CancellationToken cancellationToken, Props? addOnly = null)
    {
        desired.Insert(0, new(key, value));
        return _writer.EnsureAsync(menu, [(key, value)], desired, description, cancellationToken, addOnly);
    }

    /// <summary>
    /// Removes our rows under <paramref name="prefix"/> except those for <paramref name="keep"/>, so a
    /// value dropped from the package leaves no row behind.
    /// </summary>
    private Task<int> RemoveStaleAsync(string menu, string prefix, IEnumerable<string> keep, string description, CancellationToken cancellationToken) =>
        _writer.RemoveStaleAsync(menu, prefix, keep.Select(k => prefix + k).ToList(), description, cancellationToken);
}
