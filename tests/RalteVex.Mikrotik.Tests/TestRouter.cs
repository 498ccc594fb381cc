using System.Net;
using RalteVex.Mikrotik.Discovery;
using RouterStandIn;

namespace RalteVex.Mikrotik.Tests;

/// <summary>Reaching the stand-in's router on 127.0.0.1 as a caller would.</summary>
internal static class TestRouter
{
    public const string User = "admin";
    public const string Password = "Stand-in-Adm1n";
    public const string Mac = "00:00:5E:00:53:02";

    public static MikrotikConnectionOptions Options(StandIn standIn, string password = Password, bool tls = false) => new()
    {
        Host = "127.0.0.1",
        Username = User,
        Password = password,
        Port = tls ? standIn.TlsPort : standIn.ApiPort,
        UseTls = tls,
    };

    public static Task<MikrotikClient> ConnectAsync(StandIn standIn, string password = Password) =>
        MikrotikClient.ConnectAsync(Options(standIn, password));

    /// <summary>A neighbour as discovery reports the stand-in: its MAC and IPv4 127.0.0.1.</summary>
    public static MikrotikNeighbor Neighbor(string mac = Mac) => new() { MacAddress = LinkLocal.ParseMac(mac), Ipv4Address = IPAddress.Loopback };
}
