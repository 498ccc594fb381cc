using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.Lte;
using RalteVex.Mikrotik.Provisioning;
using RalteVex.Mikrotik.Status;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalteVex.Mikrotik;

/// <summary>
/// The library's front door: each call hands on to the class that does the work, so an
/// application needs one object and one logger factory for every job.
/// </summary>
public sealed class MikrotikService : IMikrotikService
{
    private readonly ILoggerFactory _loggerFactory;

    public MikrotikService(ILoggerFactory? loggerFactory = null)
    {
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    public Task<IReadOnlyList<MikrotikNeighbor>> DiscoverAsync(MndpDiscoveryOptions? options = null, CancellationToken cancellationToken = default)
        => new MndpDiscovery(_loggerFactory.CreateLogger<MndpDiscovery>()).DiscoverAsync(options, cancellationToken);

    public async Task<IMikrotikClient> ConnectAsync(MikrotikConnectionOptions options, CancellationToken cancellationToken = default)
        => await MikrotikClient.ConnectAsync(options, cancellationToken).ConfigureAwait(false);

    public async Task<MikrotikLoginScanResult> FindAndLoginAsync(
        MikrotikLoginScanOptions options,
        MndpDiscoveryOptions? discovery = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var neighbors = await DiscoverAsync(discovery, cancellationToken).ConfigureAwait(false);
        return await new MikrotikLoginScanner(_loggerFactory).FindAsync(neighbors, options, cancellationToken).ConfigureAwait(false);
    }

    public Task<MikrotikProvisioningResult> ApplyConfigurationAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage package,
        MikrotikProvisioningOptions? options = null,
        CancellationToken cancellationToken = default)
        => new MikrotikProvisioner(_loggerFactory.CreateLogger<MikrotikProvisioner>()).ApplyAsync(client, package, options, cancellationToken);

    public Task<MikrotikStatus> GetStatusAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage? package = null,
        CancellationToken cancellationToken = default)
        => new MikrotikStatusReader().ReadAsync(client, package, cancellationToken);

    public Task<IReadOnlyList<MikrotikPortStatus>> GetPortsAsync(IMikrotikClient client, CancellationToken cancellationToken = default)
        => MikrotikPorts.ReadAsync(client, cancellationToken);

    public Task<string> PowerCyclePortAsync(IMikrotikClient client, string port, TimeSpan duration, CancellationToken cancellationToken = default)
        => MikrotikPorts.PowerCycleAsync(client, port, duration, cancellationToken);

    /// <summary>
    /// Finds and logs in to the router, applies the package, points the HiLink stick at the APN
    /// and reads the status before the session is closed. The stick is only touched when the
    /// router has the LTE interface and the run is real, and a stick that fails only adds a
    /// warning: the router is already set up by then.
    /// </summary>
    public async Task<MikrotikSetupResult> SetupAsync(MikrotikSetupRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var scan = await FindAndLoginAsync(request.Login, request.Discovery, cancellationToken).ConfigureAwait(false);
        await using var client = scan.Client;
        var provisioning = await ApplyConfigurationAsync(client, request.Package, request.Provisioning, cancellationToken).ConfigureAwait(false);

        HiLinkApnResult? apn = null;
        var lte = request.Package.Lte;
        if (lte.Mode == LteMode.HiLink && lte.Apn is not null && provisioning.LteDetected && !provisioning.DryRun)
        {
            using var modem = new HiLinkModem(lte.HiLinkAddress, logger: _loggerFactory.CreateLogger<HiLinkModem>());
            try
            {
                apn = await modem.EnsureApnAsync(lte.Apn, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HiLinkException or HiLinkUnreachableException)
            {
                provisioning.Warnings.Add($"HiLink stick at {lte.HiLinkAddress}: {ex.Message}");
            }
        }

        // A LAN switch may have cut the session; then there is no status to read over it.
        var status = client.IsConnected ? await GetStatusAsync(client, request.Package, cancellationToken).ConfigureAwait(false) : null;
        return new MikrotikSetupResult(scan.Device, scan.Attempts, provisioning, apn, status);
    }
}
