namespace RalteVex.Mikrotik.Lte;

/// <summary>
/// Client for a HiLink modem's management API.
/// </summary>
public interface IHiLinkModem : IDisposable
{
    string Address { get; }

    /// <summary>
    /// Reads the modem's current status from its management API.
    /// </summary>
    Task<HiLinkModemStatus> ReadStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the modem to the given access point name and reports the result.
    /// </summary>
    Task<HiLinkApnResult> EnsureApnAsync(string apn, CancellationToken cancellationToken = default);
}
