// Stand-in for a Huawei HiLink LTE stick's web API (http://192.168.8.1/api/...), served on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RouterStandIn;

public sealed record HiLinkProfile(int Index, string Name, string Apn, bool ReadOnly);

public sealed class HiLinkStick : IDisposable
{
    private readonly object _sync = new();
    private readonly HttpListener _http = new();
    private readonly HiLinkSeed _seed;
    private readonly string _session = "SessionID=" + Guid.NewGuid().ToString("N");
    private readonly string _token = Guid.NewGuid().ToString("N");

    internal HiLinkStick(HiLinkSeed seed, int port, CancellationToken cancellationToken)
    {
        _seed = seed;
        Profiles = seed.Profiles;
        CurrentProfile = seed.CurrentProfile;
        DataSwitch = seed.DataSwitch;
        if (port == 0)
        {
            // HttpListener cannot pick a port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Port = port;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = ServeAsync(cancellationToken);
    }

    public int Port { get; }

    public List<HiLinkProfile> Profiles { get; }

    public int CurrentProfile { get; set; }

    public bool DataSwitch { get; set; }

    /// <summary>
    /// Goes straight between 901 and 902 as soon as the data switch or the current profile changes,
    /// with no connecting state in between as on a real stick.
    /// </summary>
    public int ConnectionStatus =>
        DataSwitch && Profiles.Any(p => p.Index == CurrentProfile && p.Apn.Length > 0) ? 901 : 902;

    /// <summary>How many of the next requests are refused as if their token had gone stale.</summary>
    public int StaleTokens { get; set; }

    public void Dispose() => _http.Close();

    private async Task ServeAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }

            try
            {
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync(cancellationToken);
                XElement answer;
                lock (_sync)
                    answer = Answer(context.Request, body);
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + answer.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=UTF-8";
                await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
                context.Response.Close();
            }
            catch (Exception e) when (e is IOException or HttpListenerException or XmlException or OperationCanceledException)
            {
                context.Response.Abort();
            }
        }
    }

    private XElement Answer(HttpListenerRequest request, string body)
    {
        string path = request.Url!.AbsolutePath.Trim('/');
        if (path == "api/webserver/SesTokInfo")
            return Response(new XElement("SesInfo", _session), new XElement("TokInfo", _token));

        if (request.Headers["__RequestVerificationToken"] != _token || request.Headers["Cookie"]?.Contains(_session) != true)
            return Error(125002);
        if (StaleTokens > 0)
        {
            StaleTokens--;
            return Error(125002);
        }

        XElement? form = request.HttpMethod == "POST" ? XElement.Parse(body) : null;
        // Network type, SIM status and SIM state are fixed values, and every profile reports the
        // same dial number, empty credentials and authentication mode, whatever was saved, where a
        // stick reports its live state and stored settings.
        return (path, form) switch
        {
            ("api/monitoring/status", _) => Response(
                new XElement("ConnectionStatus", ConnectionStatus),
                new XElement("CurrentNetworkType", 19),
                new XElement("CurrentNetworkTypeEx", 101),
                new XElement("SignalIcon", _seed.SignalIcon),
                new XElement("SimStatus", 1)),
            ("api/device/basic_information", _) => Response(new XElement("DeviceName", _seed.DeviceName)),
            ("api/net/current-plmn", _) => Response(new XElement("FullName", _seed.FullName), new XElement("ShortName", _seed.ShortName)),
            ("api/device/signal", _) => Response([.. _seed.Signal.Select(s => new XElement(s.Key, s.Value))]),
            ("api/pin/status", _) => Response(new XElement("SimState", 257)),
            ("api/dialup/mobile-dataswitch", null) => Response(new XElement("dataswitch", DataSwitch ? 1 : 0)),
            ("api/dialup/mobile-dataswitch", { } f) => SwitchData(f),
            ("api/dialup/profiles", null) => Response(
                new XElement("CurrentProfile", CurrentProfile),
                new XElement("Profiles", Profiles.Select(p => new XElement("Profile",
                    new XElement("Index", p.Index),
                    new XElement("IsValid", 1),
                    new XElement("Name", p.Name),
                    new XElement("ApnIsStatic", 1),
                    new XElement("ApnName", p.Apn),
                    new XElement("DialupNum", "*99#"),
                    new XElement("Username", ""),
                    new XElement("Password", ""),
                    new XElement("AuthMode", 0),
                    new XElement("ReadOnly", p.ReadOnly ? 1 : 0))))),
            ("api/dialup/profiles", { } f) => SaveProfiles(f),
            _ => Error(100002),
        };
    }

    private XElement SwitchData(XElement form)
    {
        DataSwitch = (string?)form.Element("dataswitch") == "1";
        return Response(new XText("OK"));
    }

    private XElement SaveProfiles(XElement form)
    {
        int Number(XElement? parent, string name) => int.TryParse((string?)parent?.Element(name), out int n) ? n : 0;

        Profiles.RemoveAll(p => p.Index == Number(form, "Delete"));
        XElement? profile = form.Element("Profile");
        // Only the name and APN of a posted profile are kept; its user name, password and
        // authentication mode are dropped.
        string name = (string?)profile?.Element("Name") ?? "";
        string apn = (string?)profile?.Element("ApnName") ?? "";
        switch (Number(form, "Modify"))
        {
            case 1:
                Profiles.Add(new(Profiles.Select(p => p.Index).DefaultIfEmpty().Max() + 1, name, apn, Number(profile, "ReadOnly") == 1));
                break;
            case 2:
                int at = Profiles.FindIndex(p => p.Index == Number(profile, "Index"));
                if (at < 0)
                    return Error(100002);
                Profiles[at] = Profiles[at] with { Name = name, Apn = apn };
                break;
        }

        CurrentProfile = Number(form, "SetDefault");
        return Response(new XText("OK"));
    }

    private static XElement Response(params object[] content) => new("response", content);

    private static XElement Error(int code) => new("error", new XElement("code", code), new XElement("message", ""));
}

internal sealed record HiLinkSeed(
    string DeviceName, string FullName, string ShortName, int SignalIcon, Dictionary<string, string> Signal,
    bool DataSwitch, int CurrentProfile, List<HiLinkProfile> Profiles);
