namespace RalteVex.Mikrotik;

/// <summary>
/// Where and how to open one API session.
/// </summary>
public sealed class MikrotikConnectionOptions
{
    /// <summary>A host name, an IPv4 address or an IPv6 address with its scope (<c>fe80::1%3</c>).</summary>
    public string Host { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>API port. Null = derived from <see cref="UseTls"/> (8728/8729).</summary>
    public int? Port { get; set; }

    public bool UseTls { get; set; }

    /// <summary>How long connecting and logging in may take together.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>How long one command may wait for its reply.</summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
