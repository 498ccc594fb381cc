namespace RalteVex.Mikrotik.Status;

/// <summary>The WAN path the router has selected.</summary>
public enum MikrotikUplink
{
    /// <summary>
    /// Unknown means the path could not be determined, while None means no WAN path is in use.
    /// </summary>
    Unknown,
    Primary,
    Backup,
    None,
}
