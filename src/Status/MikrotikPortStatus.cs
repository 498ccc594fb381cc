using System.Collections.Generic;

namespace RalteVex.Mikrotik.Status;

/// <summary>
/// Link state of one <c>/interface ethernet</c> port, plus what is hanging off it.
/// </summary>
public sealed record MikrotikPortStatus(
    string Name,
    bool LinkUp,
    bool Disabled,
    string Rate,
    string Bridge,
    string Comment,
    string LastLinkUp,
    string LastLinkDown,
    int? LinkDowns,
    MikrotikPoeStatus Poe,
    IReadOnlyList<MikrotikPortDevice> Devices,
    int DeviceCount);

/// <summary>One device seen on a port: its MAC address, IP addresses and host name.</summary>
public sealed record MikrotikPortDevice(
    string Mac,
    IReadOnlyList<string> Addresses,
    string HostName);
