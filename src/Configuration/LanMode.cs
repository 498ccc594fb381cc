/*
 * Lists the two LAN modes a configuration can choose between.
 */
namespace RalteVex.Mikrotik.Configuration;

public enum LanMode
{
    OwnPorts,
    SharedSiteNetwork,
}
