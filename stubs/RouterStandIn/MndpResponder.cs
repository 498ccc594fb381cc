// Stand-in for a MikroTik router's neighbour discovery (MNDP, UDP 5678): every datagram is answered with one announcement.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RouterStandIn;

internal sealed class MndpResponder : IDisposable
{
    private readonly UdpClient _udp;

    public MndpResponder(RouterState router, int port, CancellationToken cancellationToken)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = AnswerAsync(router, cancellationToken);
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Dispose() => _udp.Dispose();

    private async Task AnswerAsync(RouterState router, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                UdpReceiveResult request = await _udp.ReceiveAsync(cancellationToken);
                // Every datagram gets an answer whatever its content, sent only to its sender; a
                // router also broadcasts announcements unprompted.
                await _udp.SendAsync(Announcement(router), request.RemoteEndPoint, cancellationToken);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // stopped
        }
    }

    private static byte[] Announcement(RouterState router)
    {
        var packet = new List<byte> { 0, 0, 0, 0 };
        void Add(ushort type, byte[] value)
        {
            packet.AddRange([(byte)(type >> 8), (byte)type, (byte)(value.Length >> 8), (byte)value.Length]);
            packet.AddRange(value);
        }
        void AddText(ushort type, string value) => Add(type, Encoding.UTF8.GetBytes(value));

        var uptime = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(uptime, router.Mndp.Uptime);
        Add(1, Convert.FromHexString(router.Mndp.MacAddress.Replace(":", "")));
        AddText(5, router.Value("/system/identity", "name"));
        AddText(7, router.Value("/system/resource", "version"));
        AddText(8, "MikroTik");
        Add(10, uptime);
        AddText(11, router.Mndp.SoftwareId);
        AddText(12, router.Value("/system/resource", "board-name"));
        AddText(16, router.Mndp.Interface);
        Add(17, IPAddress.Loopback.GetAddressBytes());
        return [.. packet];
    }
}
