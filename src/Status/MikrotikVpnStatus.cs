/*
 * Immutable VPN interface snapshot whose connection state is derived from LastHandshake.
 */
namespace RalteVex.Mikrotik.Status;

public sealed record MikrotikVpnStatus(
    bool Configured,
    string? Interface,
    bool Running,
    string? Address,
    string? PublicKey,
    string? Endpoint,
    string? CurrentEndpoint,
    TimeSpan? LastHandshake,
    long? RxBytes,
    long? TxBytes)
{
    /// <summary>
    /// True only when the handshake age is known and under three minutes, so exactly 3:00 gives
    /// false.
    /// </summary>
    public bool IsConnected => LastHandshake.HasValue && LastHandshake.Value < TimeSpan.FromMinutes(3);
}
