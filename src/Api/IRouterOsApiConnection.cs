using System.Net;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// A connection to a MikroTik RouterOS device over the native binary API.
/// </summary>
public interface IRouterOsApiConnection : IAsyncDisposable, IDisposable
{
    string Host { get; }

    bool IsConnected { get; }

    /// <summary>
    /// The local end point can be null, for example before the socket is connected.
    /// </summary>
    IPEndPoint? LocalEndPoint { get; }

    IPEndPoint? RemoteEndPoint { get; }

    /// <summary>
    /// Sends one command and returns the router's response.
    /// </summary>
    Task<RouterOsResponse> ExecuteAsync(RouterOsCommand command, CancellationToken cancellationToken = default);
}
