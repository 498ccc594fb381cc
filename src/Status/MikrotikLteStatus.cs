/*
 * Immutable LTE snapshot: Detected and Running are plain flags, while every other reading may be
 * null.
 */
namespace RalteVex.Mikrotik.Status;

public sealed record MikrotikLteStatus(
    bool Detected,
    string? Interface,
    bool Running,
    string? Address,
    string? Gateway,
    string? RegistrationStatus,
    string? Operator,
    string? AccessTechnology,
    int? Rssi,
    int? Rsrp,
    int? Rsrq,
    int? Sinr);
