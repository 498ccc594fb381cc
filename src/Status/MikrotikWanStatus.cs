using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik.Status;

/// <summary>
/// The router's uplink: which interface feeds the site (the DHCP client), whether that lease is
/// bound and the address and default gateway it handed out.
/// </summary>
public sealed record MikrotikWanStatus(
    string Interface,
    bool Running,
    string? DhcpStatus,
    string? Address,
    string? Gateway);
