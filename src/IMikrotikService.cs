/*
 * Declares the operations for working with MikroTik routers: discovering them, opening client
 * sessions, scanning for a working login, applying a configuration package, reading status and
 * ports, power-cycling a port and running setup. DiscoverAsync, ConnectAsync, FindAndLoginAsync
 * and SetupAsync need no existing session. Every other method takes an IMikrotikClient, such as
 * one returned by ConnectAsync, and works through it instead of opening its own connection.
 */
using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.Provisioning;
using RalteVex.Mikrotik.Status;

namespace RalteVex.Mikrotik;

public interface IMikrotikService
{
    Task<IReadOnlyList<MikrotikNeighbor>> DiscoverAsync(
        MndpDiscoveryOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<IMikrotikClient> ConnectAsync(
        MikrotikConnectionOptions options,
        CancellationToken cancellationToken = default);

    Task<MikrotikLoginScanResult> FindAndLoginAsync(
        MikrotikLoginScanOptions options,
        MndpDiscoveryOptions? discovery = null,
        CancellationToken cancellationToken = default);

    Task<MikrotikProvisioningResult> ApplyConfigurationAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage package,
        MikrotikProvisioningOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<MikrotikStatus> GetStatusAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage? package = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MikrotikPortStatus>> GetPortsAsync(
        IMikrotikClient client,
        CancellationToken cancellationToken = default);

    Task<string> PowerCyclePortAsync(
        IMikrotikClient client,
        string port,
        TimeSpan duration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the configuration and status methods, this takes no client, and everything it needs
    /// comes in the request.
    /// </summary>
    Task<MikrotikSetupResult> SetupAsync(
        MikrotikSetupRequest request,
        CancellationToken cancellationToken = default);
}
