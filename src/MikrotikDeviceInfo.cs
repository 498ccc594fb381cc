using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik;

/// <summary>
/// What the router says it is: its identity, its board and the RouterOS version, which decides
/// the features a run may use.
/// </summary>
public sealed record MikrotikDeviceInfo(string? Identity, string? Board, RouterOsVersion Version);
