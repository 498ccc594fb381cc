using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalteVex.Mikrotik.Lte;

/// <summary>
/// Reads and repairs the setup of a Huawei HiLink LTE modem or router over its API under
/// <c>http://&lt;address&gt;/api</c>. <see cref="ReadStatusAsync"/> reads the radio data, the SIM,
/// the mobile data switch and the current profile. <see cref="EnsureApnAsync"/> makes the stick
/// dial a given access point (APN).
///
/// Every request first fetches a session pair over <c>/api/webserver/SesTokInfo</c>: the session
/// ID is sent as cookie and the token as the <c>__RequestVerificationToken</c> header. A token the
/// stick no longer accepts (errors 125001, 125002, 125003) is fetched afresh and the request is
/// repeated once. A write is checked for "&lt;response&gt;OK&lt;/response&gt;"; a refusal raises
/// <see cref="HiLinkException"/>. A stick that wants a login answers with error 100003.
/// </summary>
public sealed class HiLinkModem : IHiLinkModem, IDisposable
{
    /// <summary>
    /// Codes of <c>ConnectionStatus</c> in <c>api/monitoring/status</c>.
    /// </summary>
#pragma warning disable S101
    public const int StatusConnecting = 900;
    public const int StatusConnected = 901;
    public const int StatusDisconnected = 902;
#pragma warning restore S101

    public const string DefaultAddress = "192.168.8.1";

    /// <summary>
    /// One to 63 characters, starting with a letter or digit, then letters, digits, dots,
    /// underscores and hyphens: "web.apn" matches, ".apn" and a 64-character name do not.
    /// </summary>
    private static readonly Regex ApnPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,62}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The errors of a stale login token: 125001 is a wrong token, 125002 a missing one,
    /// 125003 an exhausted one. All mean the session has to be fetched again.
    /// </summary>
    private static readonly int[] TokenErrors = [125001, 125002, 125003];

    private readonly HttpClient _http;
    private readonly HiLinkModemOptions _options;
    private readonly ILogger _logger;

    public HiLinkModem(
        string address,
        HiLinkModemOptions? options = null,
        HttpMessageHandler? handler = null,
        ILogger? logger = null)
    {
        _options = options ?? new HiLinkModemOptions();
        _logger = logger ?? NullLogger.Instance;

        // IPv6 literals go into a URI host in brackets, an IPv4 address and a hostname stay as they are.
        var host = IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]"
            : address;

        // UseCookies off keeps a cookie container from interfering with the Cookie header set by
        // hand. Redirects are not followed, so a redirect answer is parsed as the reply itself.
        // With a handler passed in, these settings are the caller's.
        _http = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://{host}/"),
            Timeout = _options.RequestTimeout,
        };
        // The address is kept unbracketed for the logs.
        Address = address;
    }

    public string Address { get; }

    /// <summary>
    /// Guards null before the regex, which would throw on it.
    /// </summary>
    public static bool IsValidApn(string apn) => apn is not null && ApnPattern.IsMatch(apn);

    /// <summary>
    /// Reads the status from the stick: the connection state, the device, the operator, the access
    /// technology, the raw signal values, the SIM and mobile data state and the current profile.
    /// Throws <see cref="HiLinkException"/> when the stick does not answer the monitoring status
    /// in the HiLink dialect; the other reads are optional.
    /// </summary>
    public async Task<HiLinkModemStatus> ReadStatusAsync(CancellationToken cancellationToken = default)
    {
        // Only the monitoring status must answer; each of the other reads gives null on a
        // HiLinkException.
        var status = await GetAsync("api/monitoring/status", cancellationToken).ConfigureAwait(false);
        var basicInformation = await TryGetAsync("api/device/basic_information", cancellationToken).ConfigureAwait(false);
        var network = await TryGetAsync("api/net/current-plmn", cancellationToken).ConfigureAwait(false);
        var signal = await TryGetAsync("api/device/signal", cancellationToken).ConfigureAwait(false);
        var sim = await TryGetAsync("api/pin/status", cancellationToken).ConfigureAwait(false);
        var mobileData = await TryGetAsync("api/dialup/mobile-dataswitch", cancellationToken).ConfigureAwait(false);
        var profiles = await TryReadProfilesAsync(cancellationToken).ConfigureAwait(false);

        var connection = Int(status, "ConnectionStatus");
        var current = profiles?.Current;
        // Element names are case-sensitive, so both spellings are tried.
        var device = Text(basicInformation, "devicename") ?? Text(basicInformation, "DeviceName");
        return new HiLinkModemStatus(
            device,
            connection,
            DescribeConnectionStatus(connection),
            Text(network, "FullName") ?? Text(network, "ShortName"),
            DescribeNetworkType(Int(status, "CurrentNetworkTypeEx"), Int(status, "CurrentNetworkType")),
            Int(status, "SignalIcon"),
            Int(signal, "rssi"),
            Int(signal, "rsrp"),
            Int(signal, "rsrq"),
            Int(signal, "sinr"),
            Text(sim, "SimState") is { } simState ? simState == "257" : Int(status, "SimStatus") is { } simStatus ? simStatus == 1 : null,
            Int(mobileData, "dataswitch") is { } mobile ? mobile == 1 : null,
            current?.Name,
            current?.Apn);
    }

    /// <summary>
    /// Makes sure the stick dials the <paramref name="apn"/>. When the current profile already
    /// dials it, nothing is changed. Otherwise a profile with this APN is made the default; when
    /// there is none, the <see cref="HiLinkModemOptions.ProfileName">managed profile</see> is
    /// edited (unless it is read only) or added. Then the stick redials and the status is polled
    /// until it reports a connection or the wait runs out.
    /// </summary>
    public async Task<HiLinkApnResult> EnsureApnAsync(string apn, CancellationToken cancellationToken = default)
    {
        if (!IsValidApn(apn))
        {
            throw new ArgumentException($"'{apn}' is not a valid APN.", nameof(apn));
        }

        // Unlike ReadStatusAsync, a failed profile read throws here.
        var profiles = await ReadProfilesAsync(cancellationToken).ConfigureAwait(false);
        var previous = profiles.Current;

        // Already dialing this APN: nothing is written and there is no redial, even when the stick
        // is disconnected.
        if (previous is not null && SameApn(previous.Apn, apn))
        {
            var unchanged = await ReadStatusAsync(cancellationToken).ConfigureAwait(false);
            return new HiLinkApnResult(false, apn, previous.Apn, previous.Name, unchanged);
        }

        // A profile with this APN and the managed name is preferred over any other with the same
        // APN.
        var target =
            profiles.Items.FirstOrDefault(p => SameApn(p.Apn, apn) && p.Name == _options.ProfileName)
            ?? profiles.Items.FirstOrDefault(p => SameApn(p.Apn, apn));

        if (target is null)
        {
            // A read-only profile with the managed name is not edited; a second profile with that
            // name is added instead.
            var freeSlot = profiles.Items.FirstOrDefault(p => p.Name == _options.ProfileName && !p.ReadOnly);
            if (freeSlot is not null)
            {
                _logger.LogInformation("HiLink {Address}: profile {Name} APN {Old} -> {Apn}", Address, freeSlot.Name, freeSlot.Apn, apn);
                // SetDefault is the edited profile's own index, so an edit also makes it the
                // default and the check further down usually finds nothing to switch.
                await PostAsync("api/dialup/profiles", ProfileRequest(2, freeSlot.Index, freeSlot.Index, apn), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogInformation("HiLink {Address}: adding profile {Name} with APN {Apn}", Address, _options.ProfileName, apn);
                // SetDefault repeats the current index (or 0 when none), so adding does not move
                // the default; the new profile's index is assigned by the stick and is only known
                // after the reread below.
                await PostAsync("api/dialup/profiles", ProfileRequest(1, null, profiles.CurrentIndex ?? 0, apn), cancellationToken).ConfigureAwait(false);
            }

            profiles = await ReadProfilesAsync(cancellationToken).ConfigureAwait(false);
            // The reread checks that the stick kept the profile and supplies its index; it takes
            // the first profile with the managed name and this APN.
            target = profiles.Items.FirstOrDefault(p => p.Name == _options.ProfileName && SameApn(p.Apn, apn))
                ?? throw new HiLinkException($"The stick did not save the profile {_options.ProfileName} with APN {apn}.");
        }

        // A null current index also counts as different and sets the default.
        if (profiles.CurrentIndex != target.Index)
        {
            _logger.LogInformation("HiLink {Address}: default profile {Old} -> {New}", Address, profiles.Current?.Name, target.Name);
            // Delete 0 and Modify 0 with no Profile element only moves the default.
            await PostAsync("api/dialup/profiles", new XElement("request",
                new XElement("Delete", 0),
                new XElement("SetDefault", target.Index),
                new XElement("Modify", 0)), cancellationToken).ConfigureAwait(false);

            // A stick can answer OK and still keep its old default, so the default is read back.
            profiles = await ReadProfilesAsync(cancellationToken).ConfigureAwait(false);
            if (profiles.CurrentIndex != target.Index)
            {
                throw new HiLinkException($"The stick kept profile {profiles.Current?.Name ?? "?"} as the default instead of {target.Name}.");
            }
        }

        await RedialAsync(cancellationToken).ConfigureAwait(false);
        var status = await WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Changed is true even when the wait ran out; the caller must look at the status for the
        // link.
        return new HiLinkApnResult(true, apn, previous?.Apn, target.Name, status);
    }

    /// <summary>Human readable text of a connection code.</summary>
    public static string DescribeConnectionStatus(int? code) => code switch
    {
        StatusConnecting => "connecting",
        StatusConnected => "connected",
        StatusDisconnected => "disconnected",
        903 => "disconnecting",
        904 => "connection failed or mobile data disabled",
        2 or 3 or 5 or 8 or 20 or 21 or 23 or 27 or 28 or 29 or 30 or 31 or 32 or 33 => $"connection failed: the profile (APN) is not accepted ({code})",
        7 or 11 or 14 or 37 or (>= 131079 and <= 131089) => $"network access not allowed ({code})",
        12 or 13 => $"roaming not allowed ({code})",
        201 => "data limit reached (201)",
        112 or 113 => $"automatic connection off ({code})",
        114 or 115 => $"reconnect off ({code})",
        null => "unknown",
        _ => $"status {code}",
    };

    /// <summary>The access technology from the extended code of newer sticks, else from the basic code.</summary>
    private static string? DescribeNetworkType(int? extended, int? basic) => extended switch
    {
        1 or 2 or 3 => "2G",
        41 or 42 or 43 or 44 or 45 or 46 => "3G",
        101 => "LTE",
        111 => "5G",
        _ => basic switch { 1 or 2 or 3 => "2G", 4 or 5 or 6 or 7 or 8 or 9 => "3G", 19 => "LTE", _ => null },
    };

    /// <summary>
    /// Trimmed and case-insensitive, so " Internet" equals "internet". Null equals only null; a
    /// profile without APN never matches a valid one.
    /// </summary>
    private static bool SameApn(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The request that saves a profile: Modify 1 adds a profile, Modify 2 edits the profile with
    /// the given index, and SetDefault names the profile the stick dials.
    /// </summary>
    private XElement ProfileRequest(int modify, int? index, int setDefault, string apn) => new("request",
        new XElement("Delete", 0),
        new XElement("SetDefault", setDefault),
        new XElement("Modify", modify),
        new XElement("Profile",
            new XElement("Index", index?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
            new XElement("IsValid", 1),
            new XElement("Name", _options.ProfileName),
            new XElement("ApnIsStatic", 1),
            new XElement("ApnName", apn),
            new XElement("DialupNum", "*99#"),
            new XElement("Username", string.Empty),
            new XElement("Password", string.Empty),
            new XElement("AuthMode", 0),
            new XElement("IpIsStatic", string.Empty),
            new XElement("IpAddress", string.Empty),
            new XElement("DnsIsStatic", string.Empty),
            new XElement("PrimaryDns", string.Empty),
            new XElement("SecondaryDns", string.Empty),
            new XElement("ReadOnly", 0),
            new XElement("iptype", 0)));

    /// <summary>
    /// Tells the stick to redial from the new profile: switches the mobile data off and on again.
    /// When the stick refuses the switch, this is logged and the stick is left to redial on its own.
    /// </summary>
    private async Task RedialAsync(CancellationToken cancellationToken)
    {
        try
        {
            await PostAsync("api/dialup/mobile-dataswitch", new XElement("request", new XElement("dataswitch", 0)), cancellationToken).ConfigureAwait(false);
            // The stick gets this pause between data off and on.
            await Task.Delay(_options.RedialPause, cancellationToken).ConfigureAwait(false);
            await PostAsync("api/dialup/mobile-dataswitch", new XElement("request", new XElement("dataswitch", 1)), cancellationToken).ConfigureAwait(false);
        }
        catch (HiLinkException error)
        {
            _logger.LogInformation("HiLink {Address}: no data switch ({Message}); waiting for the stick to redial.", Address, error.Message);
        }
    }

    /// <summary>Polls the status until the stick reports a connection or the wait runs out.</summary>
    private async Task<HiLinkModemStatus> WaitForConnectionAsync(CancellationToken cancellationToken)
    {
        // The deadline is checked after each read, so there is always at least one read, even with
        // a zero wait. With 30 s and 2 s pauses that is about 15 reads, and the last can end up to
        // one pause plus one request past the deadline.
        var deadline = DateTime.UtcNow + _options.ConnectWait;
        while (true)
        {
            var status = await ReadStatusAsync(cancellationToken).ConfigureAwait(false);
            if (status.Connected || DateTime.UtcNow >= deadline)
            {
                return status;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<Profiles?> TryReadProfilesAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await ReadProfilesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HiLinkException)
        {
            return null;
        }
    }
    private async Task<Profiles> ReadProfilesAsync(CancellationToken cancellationToken)
    {
        var root = await GetAsync("api/dialup/profiles", cancellationToken).ConfigureAwait(false);
        // Profiles without a numeric Index are dropped.
        var items = root.Descendants("Profile")
            .Select(p => new { Index = Int(p, "Index"), P = p })
            .Where(x => x.Index is not null)
            .Select(x => new Profile(x.Index!.Value, Text(x.P, "Name"), Text(x.P, "ApnName"), Text(x.P, "ReadOnly") == "1"))
            .ToList();
        // Without CurrentProfile the current index is null and no profile counts as current.
        return new Profiles(Int(root, "CurrentProfile"), items);
    }

    /// <summary>An optional read: a refusal is logged and gives null.</summary>
    private async Task<XElement?> TryGetAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (HiLinkException error)
        {
            _logger.LogDebug("HiLink {Address}: {Path} unavailable: {Message}", Address, path, error.Message);
            return null;
        }
    }

    private Task<XElement> GetAsync(string path, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, path, null, cancellationToken);

    private async Task PostAsync(string path, XElement request, CancellationToken cancellationToken)
    {
        var response = await SendAsync(HttpMethod.Post, path, request, cancellationToken).ConfigureAwait(false);
        // Value joins the text of all descendants, so "<response>OK</response>" gives "OK"; the
        // check ignores case and surrounding whitespace.
        if (!string.Equals(response.Value.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
        {
            throw new HiLinkException($"The stick answered {path} with '{response}' instead of OK.");
        }
    }

    /// <summary>
    /// One request for the modem, sent with the session cookie and token.
    /// A stale token is fetched afresh once; any other error comes back as a
    /// <see cref="HiLinkException"/>.
    /// </summary>
    private async Task<XElement> SendAsync(HttpMethod method, string path, XElement? body, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            // The session pair is fetched for every attempt, so each call costs at least one extra
            // request to SesTokInfo.
            var (cookie, token) = await GetSessionAsync(cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(method, path);
            if (cookie is not null)
            {
                // The session cookie is sent by hand as a header.
                request.Headers.TryAddWithoutValidation("Cookie", cookie);
            }
            if (token is not null)
            {
                request.Headers.TryAddWithoutValidation("__RequestVerificationToken", token);
            }
            if (body is not null)
            {
                request.Content = new StringContent(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + body.ToString(SaveOptions.DisableFormatting),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");
            }

            var root = await ReadXmlAsync(request, path, cancellationToken).ConfigureAwait(false);
            // Any root not named error counts as success, not only response.
            if (root.Name.LocalName != "error")
            {
                return root;
            }

            var code = Int(root, "code");
            // At most two attempts: a token error on the first pass fetches a new session and
            // repeats, and a second token error is thrown like any other.
            if (code is not null && TokenErrors.Contains(code.Value) && attempt == 1)
            {
                continue; // the token has gone since it was fetched: fetch it again
            }
            throw new HiLinkException(
                code == 100003
                    ? $"The stick wants a login for {path} (error 100003): switch the login off in its web panel."
                    : $"The stick refused {path} (error {code?.ToString(CultureInfo.InvariantCulture) ?? "?"}).",
                code);
        }
    }

    /// <summary>
    /// Asks the stick for a session cookie and token over <c>api/webserver/SesTokInfo</c>. When it
    /// does not answer there with a response, the session cookie is taken from <c>html/home.html</c>
    /// and the token from <c>api/webserver/token</c>.
    /// </summary>
    private async Task<(string? Cookie, string? Token)> GetSessionAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/webserver/SesTokInfo");
        var root = await ReadXmlAsync(request, "api/webserver/SesTokInfo", cancellationToken).ConfigureAwait(false);
        // Only a non-response root falls back to home.html and the token endpoint; a SesTokInfo
        // answer that is not XML at all throws in ReadXmlAsync and gets no fallback.
        if (root.Name.LocalName == "response")
        {
            return (Text(root, "SesInfo"), Text(root, "TokInfo"));
        }

        // A GET of html/home.html makes the stick issue the session cookie.
        using var home = new HttpRequestMessage(HttpMethod.Get, "html/home.html");
        using var homeResponse = await SendRawAsync(home, "html/home.html", cancellationToken).ConfigureAwait(false);

        // Each Set-Cookie value is cut at the first ';', so "SessionID=abc; path=/; HttpOnly"
        // becomes "SessionID=abc"; null when no cookie starts with SessionID.
        var cookie = homeResponse.Headers.TryGetValues("Set-Cookie", out var cookies)
            ? cookies.Select(v => v.Split(';')[0]).FirstOrDefault(v => v.StartsWith("SessionID", StringComparison.OrdinalIgnoreCase))
            : null;

        using var tokenRequest = new HttpRequestMessage(HttpMethod.Get, "api/webserver/token");
        // Without a cookie the token is still requested, just with no session attached.
        if (cookie is not null)
        {
            tokenRequest.Headers.TryAddWithoutValidation("Cookie", cookie);
        }

        var token = Text(await ReadXmlAsync(tokenRequest, "api/webserver/token", cancellationToken).ConfigureAwait(false), "token");

        // Only the last 32 characters of a longer token are used.
        var value = token is not null && token.Length > 32 ? token[^32..] : token;

        return (cookie, value);
    }

    private async Task<XElement> ReadXmlAsync(HttpRequestMessage request, string path, CancellationToken cancellationToken)
    {
        // The HTTP status is not checked; an error page with an XML body is read like any other
        // answer.
        using var response = await SendRawAsync(request, path, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The trim matters: whitespace before the XML declaration makes Parse fail.
            return XElement.Parse(content.Trim());
        }
        catch (XmlException error)
        {
            // No error code, since the answer had none.
            throw new HiLinkException($"The stick answered {path} with HTTP {(int)response.StatusCode} and no XML.", null, error);
        }
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, string path, CancellationToken cancellationToken)
    {
        try
        {
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            throw new HiLinkUnreachableException($"No answer from the stick at {Address} ({path}): {error.Message}", error);
        }
        catch (TaskCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HiLinkUnreachableException($"No answer from the stick at {Address} within {_options.RequestTimeout.TotalSeconds:0} s ({path}).", error);
        }
    }

    private static string? Text(XElement? parent, string name)
    {
        var value = parent?.Element(name)?.Value;
        // Blank values come back as null, others trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// An integer from the stick's text: <c>902</c>, <c>0</c> or <c>-57dBm</c> - the sign in front
    /// of the number is taken, the unit behind it is not.
    /// </summary>
    private static int? Int(XElement? parent, string name)
    {
        var text = Text(parent, name);
        if (text is null)
        {
            return null;
        }
        // Only the leading number counts: "-57dBm" gives -57, "12.5" gives 12, "dBm" gives null,
        // and a number beyond int range fails TryParse and gives null.
        var match = Regex.Match(text, @"^[-+]?\d+");
        return match.Success && int.TryParse(match.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// HttpClient built from a handler disposes that handler too, including one passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// One profile of <c>api/dialup/profiles</c>: its index, name, APN and whether the stick keeps
    /// it read only.
    /// </summary>
    private sealed record Profile(int Index, string? Name, string? Apn, bool ReadOnly);

    /// <summary>The profiles of the stick and the index of the one it dials.</summary>
    private sealed record Profiles(int? CurrentIndex, IReadOnlyList<Profile> Items)
    {
        /// <summary>The profile the stick dials; null when no profile has the current index.</summary>
        public Profile? Current => Items.FirstOrDefault(p => p.Index == CurrentIndex);
    }
}
