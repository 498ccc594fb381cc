/*
 * Holds tunable settings with defaults: a 5-second request timeout, a 40-second connect wait, a
 * profile name and a 2-second redial pause.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace RalteVex.Mikrotik.Lte;

public sealed class HiLinkModemOptions
{
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan ConnectWait { get; set; } = TimeSpan.FromSeconds(40);

    public string ProfileName { get; set; } = "raltevex";

    public TimeSpan RedialPause { get; set; } = TimeSpan.FromSeconds(2);
}
