namespace RalteVex.Mikrotik.Api;

/// <summary>
/// A failure talking to a router; <see cref="Host"/> names the router, since a scan talks to
/// several at once.
/// </summary>
public class MikrotikException : Exception
{
    public MikrotikException(string host, string message, Exception? inner = null)
        : base(message, inner) => Host = host;

    public string Host { get; }
}

/// <summary>
/// The router refused a command (<c>!trap</c>); the message names the command and the router's
/// own words, so a failed step says what was refused and why.
/// </summary>
public sealed class MikrotikCommandException : MikrotikException
{
    public MikrotikCommandException(string host, string command, string routerMessage)
        : base(host, $"{host}: {command} failed: {routerMessage}")
        => RouterMessage = routerMessage;

    public string RouterMessage { get; }
}
