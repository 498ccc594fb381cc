using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// A neighbour of a MikroTik device as seen by the Discovery Protocol, reconciled against
/// the interfaces of the machine the discovery ran on.
/// </summary>
public sealed record MikrotikNeighbor
{
    /// <summary>The neighbour's identity on the wire: the MAC address of the port that neighbour announces.</summary>
    public required PhysicalAddress MacAddress { get; init; }
    /// <summary>The neighbour's configured name, where it announced one.</summary>
    public string? Identity { get; init; }
    /// <summary>RouterOS or SwitchOS version.</summary>
    public string? Version { get; init; }
    /// <summary>Operating system the neighbour reports, normally <c>RouterOS</c>.</summary>
    public string? Platform { get; init; }
    /// <summary>Model board the neighbour reports, e.g. <c>RB952Ui-5ac2nD</c>.</summary>
    public string? Board { get; init; }
    /// <summary>Software id the neighbour reports.</summary>
    public string? SoftwareId { get; init; }
    /// <summary>The neighbour's uptime; <c>null</c> where it did not announce one.</summary>
    public TimeSpan? Uptime { get; init; }
    /// <summary>The interface of the neighbour it was discovered on.</summary>
    public string? RouterInterface { get; init; }
    /// <summary>IPv4 address of the neighbour's own. Not always the one we reached it on; see <see cref="SourceAddress"/>.</summary>
    public IPAddress? Ipv4Address { get; init; }
    /// <summary>IPv6 address of the neighbour's own.</summary>
    public IPAddress? Ipv6Address { get; init; }
    /// <summary>Address the announcement arrived from.</summary>
    public IPAddress? SourceAddress { get; init; }
    /// <summary>Index of the local interface the announcement arrived on.</summary>
    public int LocalInterfaceIndex { get; init; }
    /// <summary>Name of that interface, e.g. <c>en5</c>.</summary>
    public string? LocalInterfaceName { get; init; }
    /// <summary>When this neighbour was last heard from.</summary>
    public DateTimeOffset LastSeen { get; init; }

    /// <summary>The MAC address written as colon-separated upper-case hex, e.g. <c>00:11:22:33:44:55</c>.</summary>
    public string MacAddressText => FormatMac(MacAddress);

    /// <summary>
    /// The neighbour's IPv6 link-local address, scoped to the local interface; <c>null</c>
    /// where no scope is known.
    /// </summary>
    /// <remarks>
    /// The announced IPv6 address is used where it is link-local; otherwise the address is
    /// derived from the MAC address.
    /// </remarks>
    public IPAddress? LinkLocalAddress
    {
        // Each read builds a new instance, so two reads are equal by value but are not the same
        // object.
        get
        {
            // A fresh IPAddress is built even from the announced one, so setting ScopeId below
            // never alters the Ipv6Address instance this record exposes.
            IPAddress? address = Ipv6Address is { IsIPv6LinkLocal: true } announced
                ? new IPAddress(announced.GetAddressBytes())
                : LinkLocal.FromMac(MacAddress);

            // The interface the announcement arrived on, else the scope of the source address.
            if (LocalInterfaceIndex > 0)
                address.ScopeId = LocalInterfaceIndex;
            else if (SourceAddress is IPAddress { IsIPv6LinkLocal: true } source && source.ScopeId > 0)
                address.ScopeId = source.ScopeId;
            else
                return null; // Link-local means nothing without its zone.

            return address;
        }
    }

    /// <summary>
    /// Addresses worth connecting to this neighbour on, best first.
    /// </summary>
    public IReadOnlyList<IPAddress> GetConnectionCandidates()
    {
        // Order is the preference: on-link IPv4, scoped link-local, off-link IPv4, the source
        // IPv4, then global IPv6; each address appears at most once.
        var candidates = new List<IPAddress>();

        // The announced IPv4 address, first where it lies on a subnet of this machine.
        if (Ipv4Address is not null && !Ipv4Address.Equals(IPAddress.Any) && LocalSubnets.IsOnLink(Ipv4Address))
            candidates.Add(Ipv4Address);

        // The link-local address on the interface the announcement arrived on.
        if (LinkLocalAddress is { } linkLocal)
            candidates.Add(linkLocal);

        // What was announced but is not reachable on a link this machine is on.
        if (!candidates.Contains(Ipv4Address!) && Ipv4Address is not null && !Ipv4Address.Equals(IPAddress.Any))
            candidates.Add(Ipv4Address);

        // The IPv4 address the announcement arrived from.
        if (SourceAddress is { AddressFamily: AddressFamily.InterNetwork } sourceV4
            && !candidates.Contains(sourceV4))
            candidates.Add(sourceV4);

        // Non-link-local IPv6 last.
        if (Ipv6Address is not null && !Ipv6Address.IsIPv6LinkLocal && !candidates.Contains(Ipv6Address))
            candidates.Add(Ipv6Address);

        // The list may be empty when nothing was announced, no scope is known and the announcement
        // came over IPv6.
        return candidates;
    }

    /// <summary>
    /// Missing text fields show as "?" and a missing IPv4 as "-", so the line always has the same
    /// shape.
    /// </summary>
    public override string ToString() =>
        $"{MacAddressText} {Identity ?? "?"} {Board ?? "?"} RouterOS {Version ?? "?"} " +
        $"IPv4 {Ipv4Address?.ToString() ?? "-"} via {LocalInterfaceName ?? "?"}";

    /// <summary>
    /// A MAC of any length is formatted, and an empty one gives an empty string.
    /// </summary>
    internal static string FormatMac(PhysicalAddress mac) =>
        string.Join(":", mac.GetAddressBytes().Select(b => b.ToString("X2")));
}
