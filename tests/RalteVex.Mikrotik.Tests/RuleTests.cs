using System.Net;
using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;
using RalteVex.Mikrotik.Discovery;
using RalteVex.Mikrotik.WireGuard;

namespace RalteVex.Mikrotik.Tests;

/// <summary>The rules the jobs rest on, each checked where its edges are.</summary>
public class RuleTests
{
    /// <summary>
    /// Each pair sits on either side of a prefix-width boundary, for example 0x7F still fits in one
    /// byte but 0x80 needs two, and 0x3FFF fits in two but 0x4000 needs three.
    /// </summary>
    [Theory]
    [InlineData(0x7F, 1)]
    [InlineData(0x80, 2)]
    [InlineData(0x3FFF, 2)]
    [InlineData(0x4000, 3)]
    [InlineData(0x1FFFFF, 3)]
    [InlineData(0x200000, 4)]
    [InlineData(RouterOsWordCodec.MaxWordLength, 4)]
    public void WordLengthsRoundTripThroughEachPrefixWidth(int length, int width)
    {
        var prefix = RouterOsWordCodec.EncodeLength(length);
        Assert.Equal(width, prefix.Length);
        // A prefix with its last byte cut off must decode as 0 consumed bytes, meaning more input
        // is needed, not a wrong length.
        Assert.Equal(0, RouterOsWordCodec.DecodeLength(prefix.AsSpan(0, width - 1), out _));
        Assert.Equal(width, RouterOsWordCodec.DecodeLength(prefix, out var decoded));
        Assert.Equal(length, decoded);
    }

    [Fact]
    public void WordCodecRefusesReservedBytesAndOversizedWords()
    {
        // A first byte of 0xF8 is refused, and so is a five-byte prefix starting with 0xF0 whose
        // length exceeds what a word may hold.
        Assert.Throws<FormatException>(() => RouterOsWordCodec.DecodeLength([0xF8], out _));
        Assert.Throws<FormatException>(() => RouterOsWordCodec.DecodeLength([0xF0, 0x01, 0, 0, 1], out _));
    }

    [Fact]
    public void VersionsParseTheirLeadingNumbersAndCompare()
    {
        // Parsing keeps the leading numbers and the channel in parentheses; "6.49rc1" still
        // parses, and its major version 6 fails IsAtLeast(7).
        Assert.True(RouterOsVersion.TryParse("7.15.3 (stable)", out var version));
        Assert.Equal((7, 15, 3, "stable"), (version.Major, version.Minor, version.Patch, version.Channel));
        Assert.True(RouterOsVersion.TryParse("6.49rc1", out var old));
        Assert.False(old.IsAtLeast(7));
        Assert.True(version.IsAtLeast(7, 15));
        // A string with no leading number fails, and the out value is left at its defaults, so
        // Major reads 0.
        Assert.False(RouterOsVersion.TryParse("stable", out var none));
        Assert.Equal(0, none.Major);
    }

    /// <summary>
    /// Durations are compared as lengths of time: "00:01:05" and "1m5s" are both 65 s, "1w2d" is 7
    /// + 2 = 9 days, while "1s200ms" is 200 ms longer than "1s". A null current value never
    /// matches, even against an empty desired value.
    /// </summary>
    [Theory]
    [InlineData("yes", "true", true)]
    [InlineData("no", "true", false)]
    [InlineData("1m", "60s", true)]
    [InlineData("00:01:05", "1m5s", true)]
    [InlineData("1s200ms", "1s", false)]
    [InlineData("1w2d", "9d", true)]
    [InlineData("ether1", "ether2", false)]
    [InlineData(null, "", false)]
    public void ValuesAreEquivalentInEitherSpelling(string? current, string desired, bool equivalent)
        => Assert.Equal(equivalent, RouterOsValues.AreEquivalent(current, desired));

    [Fact]
    public void RecordsReadBooleansNumbersAndDurations()
    {
        // Words have the form "=key=value", and only the first '=' after the key splits them, so
        // "=comment=a=b" reads as "a=b". "4m12s" is 4 × 60 + 12 = 252 seconds.
        var record = new RouterOsRecord(["=.id=*1A", "=running=yes", "=dynamic=false", "=rx=1234", "=last-handshake=4m12s", "=comment=a=b"]);
        Assert.Equal(("*1A", true, false, 1234L, "a=b"), (record.Id, record.GetBool("running"), record.IsDynamic, record.GetLong("rx"), record.Comment));
        Assert.Equal(TimeSpan.FromSeconds(252), record.GetDuration("last-handshake"));
        // A value that is not a boolean spelling gives null instead of throwing.
        Assert.Null(record.GetBool("rx"));
    }

    [Fact]
    public void CliFormQuotesValuesAndHidesSecrets()
    {
        // The menu path turns into space-separated words, the .id value is written bare, values
        // with spaces or script characters are quoted with their quote, dollar sign and newline
        // escaped, and the preshared key is masked as ***.
        var command = new RouterOsCommand("/interface/wireguard/peers/set").With(".id", "*3").With("comment", "raltevex:x y")
            .With("preshared-key", "abc=").With("allowed-address", "10.0.0.1/32").With("script", ":log \"$a\"\n");
        Assert.Equal("/interface wireguard peers set *3 comment=\"raltevex:x y\" preshared-key=*** allowed-address=10.0.0.1/32 script=\":log \\\"\\$a\\\"\\n\"",
            command.ToCliString());
        // The wire words keep the raw value with no quoting; index 2 is the comment, after the
        // command word and the .id.
        Assert.Equal("=comment=raltevex:x y", command.Words[2]);
    }

    [Fact]
    public void ValidationListsEveryErrorAndWarning()
    {
        var package = new MikrotikConfigurationPackage();
        package.Lan.Ports.Add("ether1");
        package.Lan.Address = "192.168.88.1";
        package.Wan.CheckHosts.Add("1.1.1");
        package.Lte.Apn = ".bad";
        package.Vpn.HubEndpoint = "hub.example";
        package.Vpn.HubPublicKey = "short";
        // The error count shows that validation collects every error in the package instead of
        // stopping at the first, and ThrowIfInvalid then throws ArgumentException.
        var result = package.Validate();
        Assert.False(result.IsValid);
        Assert.Equal(6, result.Errors.Count);
        Assert.Contains(result.Warnings, w => w.Contains("admin password"));
        Assert.Throws<ArgumentException>(result.ThrowIfInvalid);

        package = new MikrotikConfigurationPackage { AdminPassword = "x" };
        package.Wan.CheckHosts.Add("192.0.2.1");
        Assert.True(package.Validate().IsValid);
        Assert.Equal(2, package.Validate().Warnings.Count);
    }

    [Fact]
    public void SharedSiteNetworkPutsTheWanPortIntoTheBridge()
    {
        var package = new MikrotikConfigurationPackage();
        package.Lan.Mode = LanMode.SharedSiteNetwork;
        package.Vpn.Address = "10.8.0.5/24";
        // Resolve also sets the package's WanAddressInterface to the bridge and appends ether1 as
        // the last bridge port; the /24 VPN address becomes a /32 hub allowed IP.
        var resolved = MikrotikConfigurationValidator.Resolve(package);
        Assert.Equal("bridge", package.WanAddressInterface);
        Assert.Equal("ether1", resolved.BridgePorts[^1]);
        Assert.Equal(["10.8.0.5/32"], resolved.VpnHubAllowedIps);
        Assert.True(Ipv4Prefix.SameNetwork(IPAddress.Parse("10.8.0.5"), IPAddress.Parse("10.8.3.1"), 22));
        Assert.False(Ipv4Prefix.SameNetwork(IPAddress.Parse("10.8.0.5"), IPAddress.Parse("10.8.4.1"), 22));
    }

    [Fact]
    public void MacsAreNearOnlyWithinTheOuiAndTheSpread()
    {
        // ParseMac accepts dashed, dotted-quad and colon forms. Within the same OUI, a distance of
        // 16 (0x01 to 0x11) is near and 17 (to 0x12) is not, and a different OUI is never near.
        var known = LinkLocal.ParseMac("4C-5E-0C-00-00-01");
        Assert.True(MikrotikMac.IsNear(known, LinkLocal.ParseMac("4c5e.0c00.0011")));
        Assert.False(MikrotikMac.IsNear(known, LinkLocal.ParseMac("4C:5E:0C:00:00:12")));
        Assert.False(MikrotikMac.IsNear(known, LinkLocal.ParseMac("4C:5E:0D:00:00:01")));
        Assert.Equal("4C:5E:0C:00:00:01", MikrotikMac.Normalize("4c5e0c000001"));
        Assert.Null(MikrotikMac.Normalize("4c5e0c"));
        // The link-local address follows EUI-64: ff:fe is inserted in the middle and the
        // universal/local bit flips 00 to 02.
        Assert.Equal(IPAddress.Parse("fe80::211:22ff:fe33:4455"), LinkLocal.FromMac(LinkLocal.ParseMac("00:11:22:33:44:55")));
    }

    [Fact]
    public void X25519MatchesRfc7748()
    {
        // Fixed scalar and u-coordinate inputs are checked against a known result, then a private
        // key's derived public key is checked against its expected value.
        var result = WireGuardKeys.ScalarMult(
            Convert.FromHexString("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4"),
            Convert.FromHexString("e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c"));
        Assert.Equal("c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552", Convert.ToHexStringLower(result));
        var alice = Convert.ToBase64String(Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a"));
        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a",
            Convert.ToHexStringLower(Convert.FromBase64String(WireGuardKeys.GetPublicKey(alice))));
        // A key must decode to exactly 32 bytes, so 33 bytes are refused.
        Assert.False(WireGuardKeys.IsValidKey(Convert.ToBase64String(new byte[33])));
    }
}
