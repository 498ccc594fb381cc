using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik;

/// <summary>A connected MikroTik session that can inspect and configure the router.</summary>
public interface IMikrotikClient : IAsyncDisposable, IDisposable
{
    string Host { get; }

    string Username { get; }

    /// <summary>
    /// Reports whether the session still holds a connection to the router.
    /// </summary>
    bool IsConnected { get; }

    MikrotikDeviceInfo Device { get; }

    IRouterOsApiConnection Api { get; }

    /// <summary>Refreshes the device information from the router.</summary>
    Task<MikrotikDeviceInfo> RefreshDeviceInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>Prints records from a menu, optionally filtered with criteria tuples.</summary>
    Task<IReadOnlyList<RouterOsRecord>> PrintAsync(string menu, params (string Field, string Value)[] where);

    /// <summary>
    /// Runs an arbitrary API command on this session's connection.
    /// </summary>
    Task<RouterOsResponse> ExecuteAsync(RouterOsCommand command, CancellationToken cancellationToken = default);
}
