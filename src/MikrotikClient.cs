using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik;

/// <summary>
/// A logged-in session on one router, with the device information read when it opened.
/// </summary>
public sealed class MikrotikClient : IMikrotikClient
{
    private MikrotikClient(IRouterOsApiConnection api, MikrotikConnectionOptions options)
    {
        Api = api;
        Options = options;
    }

    public string Host => Options.Host;

    public string Username => Options.Username;

    public bool IsConnected => Api.IsConnected;

    public MikrotikDeviceInfo Device { get; private set; } = null!;

    public IRouterOsApiConnection Api { get; }

    /// <summary>
    /// The options the session was opened with; the password step compares the package's password
    /// with them and reconnects with them to verify a new one.
    /// </summary>
    internal MikrotikConnectionOptions Options { get; }

    /// <summary>
    /// Connects, logs in and reads the device information, so every session starts knowing which
    /// router and version it talks to.
    /// </summary>
    public static async Task<MikrotikClient> ConnectAsync(MikrotikConnectionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var api = await RouterOsApiConnection.ConnectAsync(
            options.Host,
            options.Port ?? (options.UseTls ? 8729 : 8728),
            options.UseTls,
            options.Username,
            options.Password,
            options.ConnectTimeout,
            options.CommandTimeout,
            cancellationToken).ConfigureAwait(false);
        var client = new MikrotikClient(api, options);
        try
        {
            await client.RefreshDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<MikrotikDeviceInfo> RefreshDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        var identity = await Api.ExecuteAsync(new RouterOsCommand("/system/identity/print"), cancellationToken).ConfigureAwait(false);
        var resource = (await Api.ExecuteAsync(new RouterOsCommand("/system/resource/print"), cancellationToken).ConfigureAwait(false)).Records.FirstOrDefault();
        RouterOsVersion.TryParse(resource?.Get("version"), out var version);
        Device = new MikrotikDeviceInfo(identity.Records.FirstOrDefault()?.Get("name"), resource?.Get("board-name"), version);
        return Device;
    }

    public async Task<IReadOnlyList<RouterOsRecord>> PrintAsync(string menu, params (string Field, string Value)[] where)
    {
        ArgumentNullException.ThrowIfNull(menu);
        var command = new RouterOsCommand(menu + "/print");
        foreach (var (field, value) in where)
        {
            command.Where(field, value);
        }

        return (await Api.ExecuteAsync(command).ConfigureAwait(false)).Records;
    }

    public Task<RouterOsResponse> ExecuteAsync(RouterOsCommand command, CancellationToken cancellationToken = default)
        => Api.ExecuteAsync(command, cancellationToken);

    public void Dispose() => Api.Dispose();

    public ValueTask DisposeAsync() => Api.DisposeAsync();
}
