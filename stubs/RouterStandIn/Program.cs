// Stand-in for the hardware, run on its own: a router and a HiLink stick on 127.0.0.1 until Ctrl+C or SIGTERM.
using System.Globalization;
using System.Runtime.InteropServices;

namespace RouterStandIn;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        int Port(string name, int standard) => Option(name) is { } value ? int.Parse(value, CultureInfo.InvariantCulture) : standard;

        await using StandIn standIn = StandIn.Start(
            Option("--seed"), Port("--api-port", 8728), Port("--tls-port", 8729), Port("--mndp-port", 5678), Port("--hilink-port", 8080));
        Console.WriteLine($"RouterOS API 127.0.0.1:{standIn.ApiPort}");
        Console.WriteLine($"RouterOS API over TLS 127.0.0.1:{standIn.TlsPort}");
        Console.WriteLine($"MNDP 127.0.0.1:{standIn.MndpPort}/udp");
        Console.WriteLine($"HiLink stick http://127.0.0.1:{standIn.HiLinkPort}/");

        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stopped.TrySetResult();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stopped.Task;
    }
}
