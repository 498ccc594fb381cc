namespace RalteVex.Mikrotik.Lte;

/// <summary>
/// Snapshot of modem readings; every field is nullable because any reading may be absent, and
/// Connected is false whenever ConnectionStatus is null.
/// </summary>
public sealed record HiLinkModemStatus(
    string? DeviceName,
    int? ConnectionStatus,
    string? ConnectionText,
    string? Operator,
    string? NetworkType,
    int? SignalBars,
    int? Rssi,
    int? Rsrp,
    int? Rsrq,
    int? Sinr,
    bool? SimReady,
    bool? MobileData,
    string? ProfileName,
    string? Apn)
{
    /// <summary>True when the modem reports an active data session (ConnectionStatus 901).</summary>
    public bool Connected => ConnectionStatus == HiLinkModem.StatusConnected;
}
