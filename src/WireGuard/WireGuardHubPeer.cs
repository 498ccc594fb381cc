using System;
using System.Collections.Generic;
using System.Text;

namespace RalteVex.Mikrotik.WireGuard;

/// <summary>
/// One device as the WireGuard hub sees it: its public key, optional preshared key and the addresses it is
/// allowed to source.
/// </summary>
public sealed record WireGuardHubPeer(string Name, string PublicKey, string PresharedKey, IReadOnlyList<string> AllowedIps)
{
    /// <summary>One <c>[Peer]</c> section for a wg-quick config on the hub.</summary>
    public string ToWgQuickSection()
    {
        var sb = new StringBuilder();
        sb.Append("[Peer]\n");
        sb.Append("# ").Append(Name).Append('\n');
        sb.Append("PublicKey = ").Append(PublicKey).Append('\n');
        // An empty or null preshared key omits the line entirely, so the peer runs without a PSK
        // instead of getting an empty key.
        if (!string.IsNullOrEmpty(PresharedKey)) sb.Append("PresharedKey = ").Append(PresharedKey).Append('\n');
        sb.Append("AllowedIPs = ").Append(string.Join(", ", AllowedIps)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// <c>wg set</c> command for adding or updating this peer live. The preshared key never appears in argv, because
    /// argv is world-readable via /proc/&lt;pid&gt;/cmdline on the hub; it is fed through a process substitution instead.
    /// </summary>
    public string ToWgSetCommand(string hubInterface = "wg0")
    {
        // Single quotes inside the key are closed, escaped and reopened, so the echo argument
        // stays one literal word.
        var psk = string.IsNullOrEmpty(PresharedKey) ? string.Empty : $" preshared-key <(echo '{PresharedKey.Replace("'", "'\\''")}')";
        // The peer's allowed IPs are joined without spaces so they pass as one argv word, which is
        // the comma list that wg set expects.
        return $"wg set {ShellArgument(hubInterface)} peer {ShellArgument(PublicKey)}{psk} allowed-ips {ShellArgument(string.Join(",", AllowedIps))}";
    }

    /// <summary>RouterOS-style equivalent for tunnel endpoints still running on the hub Mikrotik itself.</summary>
    public string ToRouterOsCommand(string hubInterface = "wg-hub")
    {
        // An empty preshared key leaves out the argument entirely, so the peer is added without a
        // PSK.
        var psk = string.IsNullOrEmpty(PresharedKey) ? string.Empty : $" preshared-key=\"{RouterOsString(PresharedKey)}\"";
        // The interface name and allowed-address list are inserted without escaping, while the key
        // and comment values are escaped.
        return $"/interface wireguard peers add interface={hubInterface} public-key=\"{RouterOsString(PublicKey)}\"{psk} " +
               $"allowed-address={string.Join(",", AllowedIps)} comment=\"{RouterOsString(Name)}\"";
    }

    /// <summary>Leaves shell-safe values as they are and single-quotes everything else.</summary>
    private static string ShellArgument(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        foreach (var ch in value)
        {
            // Base64 keys use only letters, digits, '+', '/' and '=', so keys normally pass
            // through unquoted.
            if (!char.IsAsciiLetterOrDigit(ch) && "+/=.,:_-@%".IndexOf(ch) < 0)
                return "'" + value.Replace("'", "'\\''") + "'";
        }
        return value;
    }

    /// <summary>Escapes a value for use inside a double-quoted RouterOS string.</summary>
    private static string RouterOsString(string value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$");
}
