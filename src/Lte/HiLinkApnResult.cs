/*
 * Holds the result of setting an APN, together with the modem status, and formats it as one
 * summary line.
 */
namespace RalteVex.Mikrotik.Lte;

public sealed record HiLinkApnResult(
    bool Changed,
    string Apn,
    string? PreviousApn,
    string ProfileName,
    HiLinkModemStatus Status)
{
    /// <summary>
    /// A null PreviousApn prints as "-", e.g. "APN - -&gt; internet (profile p), " followed by
    /// Status.ConnectionText.
    /// </summary>
    public override string ToString() =>
        $"{(Changed ? $"APN {PreviousApn ?? "-"} -> {Apn}" : $"APN {Apn} already set")} (profile {ProfileName}), {Status.ConnectionText}";
}
