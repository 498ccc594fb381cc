namespace RalteVex.Mikrotik.Api;

/// <summary>
/// The router's answer to one command: its rows in order and the <c>=ret=</c> value of
/// <c>!done</c>, which an add uses for the new row's id.
/// </summary>
public sealed record RouterOsResponse(IReadOnlyList<RouterOsRecord> Records, string? Ret);
