// Sets up the stand-in's router and stick in one request and prints what happened. Start the
// stand-in first (dotnet run --project stubs/RouterStandIn); everything stays on 127.0.0.1.
using System.Net;
using RalteVex.Mikrotik;
using RalteVex.Mikrotik.Discovery;

const string Password = "Stand-in-Adm1n";
var service = new MikrotikService();
var request = new MikrotikSetupRequest
{
    Discovery = new MndpDiscoveryOptions
    {
        TargetAddresses = [IPAddress.Loopback],
        TargetPort = 5678,
        ListenPort = 0,
        Duration = TimeSpan.FromSeconds(2),
    },
};
// The same Password is used again for the direct connection below, so both logins use one account.
request.Login.Credentials.Add(new MikrotikCredentials("admin", Password));
request.Package.Wan.CheckHosts.Add("192.0.2.53");
request.Package.Lte.Apn = "internet.example";
request.Package.Lte.HiLinkAddress = "127.0.0.1:8080";

var setup = await service.SetupAsync(request);
Console.WriteLine($"Router: {setup.Device}");
Console.WriteLine($"Provisioning: {setup.Provisioning}");
setup.Provisioning.Steps.ForEach(step => Console.WriteLine($"  {step}"));
setup.Provisioning.Warnings.ForEach(warning => Console.WriteLine($"  warning: {warning}"));
// Apn is null when the stick was not touched.
Console.WriteLine($"Stick: {setup.Apn?.ToString() ?? "left alone"}");
Console.WriteLine($"Status: {setup.Status}");

await using var client = await service.ConnectAsync(new MikrotikConnectionOptions { Host = "127.0.0.1", Username = "admin", Password = Password });
foreach (var port in await service.GetPortsAsync(client))
{
    Console.WriteLine($"  {port.Name}: {(port.LinkUp ? port.Rate : "down")}, bridge {port.Bridge ?? "-"}, {port.DeviceCount} device(s)");
}
