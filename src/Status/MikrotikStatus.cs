/*
 * Immutable aggregate of device, WAN, LTE, VPN and uplink snapshots, stamped with ReadAt.
 */
namespace RalteVex.Mikrotik.Status;

public sealed record MikrotikStatus(
    MikrotikDeviceInfo Device,
    MikrotikWanStatus Wan,
    MikrotikLteStatus Lte,
    MikrotikUplink ActiveUplink,
    string? ActiveGateway,
    MikrotikVpnStatus Vpn,
    DateTimeOffset ReadAt)
{
    public override string ToString()
    {
        // Null values print as "-". LTE shows its address, else its registration status, else
        // "detected". VPN reads "off" when unconfigured, otherwise "up" or "down" by IsConnected.
        return $"{Device.Identity}: uplink {ActiveUplink} ({ActiveGateway ?? "-"}), " +
               $"WAN {Wan.DhcpStatus ?? "-"} {Wan.Address ?? "-"}, " +
               $"LTE {(Lte.Detected ? Lte.Address ?? Lte.RegistrationStatus ?? "detected" : "not detected")}, " +
               $"VPN {(Vpn.Configured ? (Vpn.IsConnected ? "up" : "down") : "off")}";
    }
}
