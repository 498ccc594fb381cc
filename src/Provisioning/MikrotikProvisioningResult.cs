using System;
using System.Collections.Generic;
using System.Linq;
using RalteVex.Mikrotik.WireGuard;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// Options of the Hub&lt;-&gt;router provisioning.
/// </summary>
public sealed class MikrotikProvisioningOptions
{
    /// <summary>
    /// When <c>true</c> nothing is written to the router - every step only reports what it WOULD
    /// change. Re-provisioning an already configured router in dry run mode still reads everything,
    /// because the step logic needs real values.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Whether management access (SSH and the API) may also arrive from the WAN. Off by default.
    /// </summary>
    public bool AllowManagementOverWan { get; set; }

    /// <summary>
    /// Address used only to connect to the router.
    /// </summary>
    public string SessionRouterAddress { get; set; }

    /// <summary>
    /// Sign in again with the newly set password after password steps.
    /// </summary>
    public bool VerifyNewPassword { get; set; } = true;

    /// <summary>
    /// How long to wait for a LAN switch or a service restart to acknowledge before treating it
    /// as the connection being cut.
    /// </summary>
    public TimeSpan LanSwitchReplyTimeout { get; set; } = TimeSpan.FromSeconds(5);
}

/// <summary>
/// One configuration change that was applied to a router, or only reported when
/// <see cref="MikrotikProvisioningOptions.DryRun"/> is set.
/// </summary>
/// <param name="Step">Step that made the change.</param>
/// <param name="Action">What was done.</param>
/// <param name="Menu">RouterOS menu, e.g. /ip/firewall/nat.</param>
/// <param name="Description">What the change is for.</param>
/// <param name="Command">The RouterOS CLI command that is applied.</param>
public sealed record MikrotikConfigurationChange(
    string Step,
    MikrotikChangeAction Action,
    string Menu,
    string Description,
    string Command)
{
    /// <inheritdoc />
    public override string ToString() => $"[{Step}] {Description}: {Command}";
}

/// <summary>
/// Outcome of one provisioning step.
/// </summary>
/// <param name="Name">Step name.</param>
/// <param name="Status">What happened.</param>
/// <param name="ChangeCount">How many configuration changes the step made (or would make).</param>
/// <param name="Message">Why it was skipped, or what went wrong.</param>
public sealed record ProvisioningStepResult(
    string Name,
    ProvisioningStepStatus Status,
    int ChangeCount,
    string? Message)
{
    /// <inheritdoc />
    public override string ToString() =>
        $"{Name}: {Status}{(ChangeCount > 0 ? $" ({ChangeCount} change(s))" : string.Empty)}{(Message is null ? string.Empty : " - " + Message)}";
}

/// <summary>
/// Result of provisioning one router.
/// </summary>
public sealed class MikrotikProvisioningResult
{
    /// <summary>
    /// <c>true</c> when every step either succeeded or was legitimately skipped.
    /// </summary>
    public bool Success { get; internal set; }

    /// <summary>
    /// Whether the run was a dry run - nothing was written to the router.
    /// </summary>
    public bool DryRun { get; internal set; }

    /// <summary>
    /// Why the provisioning stopped, when it did not succeed.
    /// </summary>
    public string? Error { get; internal set; }

    /// <summary>
    /// Identity of the router.
    /// </summary>
    public MikrotikDeviceInfo? Device { get; internal set; }

    /// <summary>
    /// WAN address assigned by the ISP.
    /// </summary>
    public string? WanAddress { get; internal set; }

    /// <summary>
    /// WAN gateway.
    /// </summary>
    public string? WanGateway { get; internal set; }

    /// <summary>
    /// State of the WAN connection.
    /// </summary>
    public string? WanStatus { get; internal set; }

    /// <summary>
    /// Whether an LTE modem was detected on the router.
    /// </summary>
    public bool LteDetected { get; internal set; }

    /// <summary>
    /// Whether the administrator password was changed by this run.
    /// </summary>
    public bool PasswordChanged { get; internal set; }

    /// <summary>
    /// Name of the WireGuard interface.
    /// </summary>
    public string? VpnInterface { get; internal set; }

    /// <summary>
    /// Public key of the router's WireGuard interface.
    /// </summary>
    public string? VpnPublicKey { get; internal set; }

    /// <summary>
    /// Address of the router inside the VPN.
    /// </summary>
    public string? VpnAddress { get; internal set; }

    /// <summary>
    /// The Hub peer that is (or, in a dry run, would be) registered for this router.
    /// </summary>
    public WireGuardHubPeer VpnHubPeer { get; internal set; }

    /// <summary>
    /// LAN address the router stays reachable on.
    /// </summary>
    public string? LanRouterAddress { get; internal set; }

    /// <summary>
    /// Whether the session to the router was lost and a reconnect is needed.
    /// </summary>
    public bool ReconnectRequired { get; internal set; }

    /// <summary>
    /// Outcome of every step, in the order they ran.
    /// </summary>
    public List<ProvisioningStepResult> Steps { get; } = new();

    /// <summary>
    /// All configuration changes of the run, across every step, in the order they happened.
    /// </summary>
    public List<MikrotikConfigurationChange> Changes { get; } = new();

    /// <summary>
    /// Warnings collected during the run.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Number of configuration changes.
    /// </summary>
    public int ChangeCount => Changes.Count;

    /// <inheritdoc />
    public override string ToString() =>
        $"{(DryRun ? "DRY RUN " : string.Empty)}{(Success ? "OK" : "FAILED: " + Error)}; {ChangeCount} change(s); WAN {WanAddress ?? "-"}; VPN {VpnAddress ?? "-"}";
}
