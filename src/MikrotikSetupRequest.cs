using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.Lte;
using RalteVex.Mikrotik.Provisioning;
using RalteVex.Mikrotik.Status;

namespace RalteVex.Mikrotik;

/// <summary>
/// Everything one setup needs: how to find and log in to the router, and what to make of it.
/// </summary>
public sealed class MikrotikSetupRequest
{
    public MikrotikLoginScanOptions Login { get; set; } = new();

    /// <summary>Null: discovery with its defaults.</summary>
    public MndpDiscoveryOptions? Discovery { get; set; }

    public MikrotikConfigurationPackage Package { get; set; } = new();

    /// <summary>Null: provisioning with its defaults.</summary>
    public MikrotikProvisioningOptions? Provisioning { get; set; }
}

/// <summary>
/// What a setup found and did: the router, the login attempts, the provisioning, the APN set on
/// the HiLink stick (null when none was set) and the status read at the end.
/// </summary>
public sealed record MikrotikSetupResult(
    MikrotikNeighbor Device,
    IReadOnlyList<MikrotikLoginAttempt> Attempts,
    MikrotikProvisioningResult Provisioning,
    HiLinkApnResult? Apn,
    MikrotikStatus? Status);
