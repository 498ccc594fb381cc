// Stand-in for the hardware the library talks to: one MikroTik router (RouterOS API, API over TLS, MNDP) and the HiLink LTE stick in it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RouterStandIn;

public sealed class StandIn : IAsyncDisposable, IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2 _certificate;
    private readonly ApiServer _api;
    private readonly ApiServer _tls;
    private readonly MndpResponder _mndp;

    private StandIn(JsonObject seed, int apiPort, int tlsPort, int mndpPort, int hiLinkPort)
    {
        Router = new RouterState(seed);
        _certificate = CreateCertificate();
        _api = new ApiServer(Router, apiPort, null, _stop.Token);
        _tls = new ApiServer(Router, tlsPort, _certificate, _stop.Token);
        _mndp = new MndpResponder(Router, mndpPort, _stop.Token);
        Stick = new HiLinkStick(seed["hilink"].Deserialize<HiLinkSeed>(Json)!, hiLinkPort, _stop.Token);
    }

    public int ApiPort => _api.Port;

    public int TlsPort => _tls.Port;

    public int MndpPort => _mndp.Port;

    public int HiLinkPort => Stick.Port;

    public RouterState Router { get; }

    public HiLinkStick Stick { get; }

    /// <summary>Ports 0 let the OS pick; without a seed path the seed.json next to the assembly is used.</summary>
    public static StandIn Start(string? seedPath = null, int apiPort = 0, int tlsPort = 0, int mndpPort = 0, int hiLinkPort = 0)
    {
        string text = File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        return new StandIn(JsonNode.Parse(text)!.AsObject(), apiPort, tlsPort, mndpPort, hiLinkPort);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _api.Dispose();
        _tls.Dispose();
        _mndp.Dispose();
        Stick.Dispose();
        _certificate.Dispose();
        _stop.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Reloaded from PKCS#12 so that the private key is usable by SslStream on Linux.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=RouterStandIn", key, HashAlgorithmName.SHA256);
        using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
