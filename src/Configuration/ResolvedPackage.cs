namespace RalteVex.Mikrotik.Configuration;

/// <summary>
/// Values derived from a validated package once, so the provisioning steps do not parse it again.
/// </summary>
/// <param name="BridgePorts">With a shared site network the WAN port is last, so the LAN ports join the bridge first.</param>
/// <param name="VpnPublicKey">Null when the package gives no private key: the router makes one.</param>
internal sealed record ResolvedPackage(
    string LanRouterIp,
    IReadOnlyList<string> BridgePorts,
    IReadOnlyList<string> VpnHubAllowedIps,
    string? VpnPublicKey);
