// Stand-in for a MikroTik router's RouterOS API service: plain TCP (8728) or TLS with the router's self-signed certificate (8729).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using RalteVex.Mikrotik.Api;

namespace RouterStandIn;

internal sealed class ApiServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly RouterState _router;
    private readonly X509Certificate2? _certificate;

    public ApiServer(RouterState router, int port, X509Certificate2? certificate, CancellationToken cancellationToken)
    {
        _router = router;
        _certificate = certificate;
        // Listens on the loopback address only, while a RouterOS API service also accepts
        // connections on the router's own network addresses.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(cancellationToken);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(cancellationToken), cancellationToken);
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // stopped
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (_certificate is not null)
                {
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, cancellationToken);
                    stream = tls;
                }

                await using (stream)
                    await ConverseAsync(stream, cancellationToken);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or FormatException or AuthenticationException or ObjectDisposedException)
            {
                // the client hung up, or the stand-in stops
            }
        }
    }

    private async Task ConverseAsync(Stream stream, CancellationToken cancellationToken)
    {
        bool loggedIn = false;
        while (true)
        {
            List<string> words = await RouterOsWordCodec.ReadSentenceAsync(stream, cancellationToken);
            if (words.Count == 0)
                continue;

            var attributes = new Dictionary<string, string>();
            var queries = new List<KeyValuePair<string, string>>();
            // Only '=' and '?' words are kept, so a '.tag' word is dropped and replies carry no
            // tag, whereas RouterOS echoes a command's tag in each of its reply sentences.
            foreach (string word in words.Skip(1).Where(w => w.Length > 1 && w[0] is '=' or '?'))
            {
                int eq = word.IndexOf('=', 1);
                string name = eq < 0 ? word[1..] : word[1..eq];
                string value = eq < 0 ? "" : word[(eq + 1)..];
                if (word[0] == '=')
                    attributes[name] = value;
                else
                    queries.Add(new(name, value));
            }

            string path = words[0];
            List<string[]> answer;
            if (path == "/login")
            {
                loggedIn = _router.Login(attributes.GetValueOrDefault("name", ""), attributes.GetValueOrDefault("password", ""));
                answer = loggedIn ? [["!done"]] : RouterState.Trap("invalid user name or password (6)");
            }
            else
            {
                answer = loggedIn ? _router.Execute(path, attributes, queries) : RouterState.Trap("not logged in");
            }

            // The command has taken effect; only its answer is late, as when a switch cuts the link.
            TimeSpan delay = _router.DelayOf(path);
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);

            foreach (string[] sentence in answer)
                await RouterOsWordCodec.WriteSentenceAsync(stream, sentence, cancellationToken);
        }
    }
}
