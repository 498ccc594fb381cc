using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using RalteVex.Mikrotik.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// A username/password pair tried against the router. There are no built-in defaults -
/// the application brings its own credentials.
/// </summary>
/// <remarks>
/// The password is never written out by <c>ToString()</c>.
/// </remarks>
public sealed record MikrotikCredentials(string Username, string Password)
{
   /// <summary>"user/***" - the password never reaches a <c>ToString()</c> or a log line.</summary>
   public override string ToString() => Username + "/***";
}

/// <summary>
/// A login attempt: what was tried, against which device and with what result.
/// </summary>
public sealed record MikrotikLoginAttempt(
   MikrotikNeighbor Device, string? Address, string? Username, MikrotikLoginOutcome Outcome, string? Message)
{
   public override string ToString()
      => $"{Device.MacAddressText} {Device.Identity} {Address ?? "-"} {Username ?? "-"}: {Outcome}"
         + (Message is null ? string.Empty : " - " + Message);
}

/// <summary>
/// Parameters of a scan. Everything is <i>given by the caller</i> -
/// the library never invents credentials.
/// </summary>
public sealed class MikrotikLoginScanOptions
{
   /// <summary>The credentials to try, in order. At least one is required.</summary>
   public IList<MikrotikCredentials> Credentials { get; set; } = new List<MikrotikCredentials>();

   /// <summary>
   /// MAC of the expected router. A neighbor with that exact MAC is tried first; only neighbors
   /// with this MAC or a near MAC in the same OUI are considered.
   /// </summary>
   public string? KnownMac { get; set; }

   /// <summary>Only neighbors that match the predicate are considered.</summary>
   public Func<MikrotikNeighbor, bool>? Filter { get; set; }

   /// <summary>
   /// How many devices are probed at the same time (default 4). Only one successful
   /// session is kept - the first success wins, the rest are closed.
   /// </summary>
   public int MaxParallelism { get; set; } = 4;

   /// <summary>How long connecting and logging in to one device may take.</summary>
   public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(3);

   /// <summary>API port. Null = derived from UseTls (8728/8729).</summary>
   public int? Port { get; set; }

   /// <summary>The API over TLS - the default is cleartext RouterOS API (8728); <c>true</c> means 8729.</summary>
   public bool UseTls { get; set; }

   /// <summary>
   /// How long a command may run once we are logged in - kept separate from
   /// <see cref="ConnectTimeout"/>.
   /// </summary>
   public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class MikrotikLoginScanResult
{
   public MikrotikLoginScanResult(MikrotikClient client, MikrotikNeighbor device,
      MikrotikCredentials credentials, IReadOnlyList<MikrotikLoginAttempt> attempts)
   {
      Client = client;
      Device = device;
      Credentials = credentials;
      Attempts = attempts;
   }

   /// <summary>Open connection, already logged in. <b>Caller must dispose</b>.</summary>
   public MikrotikClient Client { get; }

   public MikrotikNeighbor Device { get; }

   public MikrotikCredentials Credentials { get; }

   /// <summary>Log of all attempts, success included.</summary>
   public IReadOnlyList<MikrotikLoginAttempt> Attempts { get; }
}

/// <summary>
/// Finds the application's MikroTik among the discovered neighbors and logs in with the
/// given credentials. Candidates are probed in parallel; the first device that accepts
/// the credentials and is the expected router wins, all other sessions are closed.
/// </summary>
public sealed partial class MikrotikLoginScanner
{
   private readonly ILoggerFactory _loggerFactory;
   private readonly ILogger _logger;

   public MikrotikLoginScanner(ILoggerFactory? loggerFactory = null)
   {
      _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
      _logger = _loggerFactory.CreateLogger<MikrotikLoginScanner>();
   }

   /// <summary>
   /// Probes the candidates in parallel and returns the first logged-in session on the
   /// expected router. Throws <see cref="MikrotikDeviceNotFoundException"/> with the
   /// attempt log when no candidate succeeds.
   /// </summary>
   public async Task<MikrotikLoginScanResult> FindAsync(IEnumerable<MikrotikNeighbor> neighbors,
      MikrotikLoginScanOptions options, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(neighbors);
      ArgumentNullException.ThrowIfNull(options);
      // With no credentials every probe would fail without trying anything, so this is refused up
      // front.
      if (options.Credentials.Count == 0) throw new ArgumentException("At least one credential pair is required.", nameof(options));

      // Materialised once, so the sequence is not enumerated again for filtering and for the
      // failure message.
      var all = neighbors.ToList();
      var knownMac = MikrotikMac.Normalize(options.KnownMac);
      var candidates = all
         .Where(n => options.Filter?.Invoke(n) ?? true)
         .Where(n => knownMac is null || IsCandidateFor(knownMac, n))
         .OrderBy(n => knownMac is not null && n.MacAddressText == knownMac ? 0 : 1)
         .ToList();
      var attempts = new ConcurrentQueue<MikrotikLoginAttempt>();

      if (candidates.Count == 0)
      {
         // Nothing was probed, so the attempt log is empty and the message says why no candidate
         // was left.
         throw new MikrotikDeviceNotFoundException(NothingToTryMessage(all, knownMac), Array.Empty<MikrotikLoginAttempt>());
      }

      using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      using var throttle = new SemaphoreSlim(Math.Max(1, options.MaxParallelism));
      var winner = new TaskCompletionSource<(MikrotikClient Client, MikrotikNeighbor Device, MikrotikCredentials Credentials)>(
         TaskCreationOptions.RunContinuationsAsynchronously);
      // sessions opened by probes that lost the race - closed below
      var losers = new ConcurrentBag<MikrotikClient>();

      // Every candidate gets its own task; the semaphore keeps at most MaxParallelism of them
      // probing, and tasks still waiting when stop is cancelled return without trying.
      await Task.WhenAll(candidates.Select(async neighbor =>
      {
         // A cancel while waiting means another probe already won or the caller cancelled; no slot
         // was taken, so the finally below must not run.
         try { await throttle.WaitAsync(stop.Token).ConfigureAwait(false); }
         catch (OperationCanceledException) { return; }

         try
         {
            var opened = await TryDeviceAsync(neighbor, options, knownMac, attempts, stop.Token).ConfigureAwait(false);
            if (opened is null) return;

            // Only the first probe to succeed sets the winner; a later success fails TrySetResult
            // and its session is parked in losers instead.
            if (winner.TrySetResult((opened.Value.Client, neighbor, opened.Value.Credentials)))
            {
               // everyone else may back off - cancels only the other probes, never the winner
               stop.Cancel();
            }
            else
            {
               // A session opened after the race was decided must still be closed, or the
               // connection would leak.
               losers.Add(opened.Value.Client);
            }
         }
         finally { throttle.Release(); }
      }).ToList()).ConfigureAwait(false);

      // Losers are disposed only after all probes have finished, so no probe can add to the bag
      // while it is being drained.
      foreach (var loser in losers) await loser.DisposeAsync().ConfigureAwait(false);

      // a parent-token cancel is not a "not found", it stays an OperationCanceledException; a
      // session that won before the cancel is closed, since nobody receives it
      if (cancellationToken.IsCancellationRequested && winner.Task.IsCompletedSuccessfully)
      {
         await winner.Task.Result.Client.DisposeAsync().ConfigureAwait(false);
      }
      cancellationToken.ThrowIfCancellationRequested();

      var log = attempts.ToArray();
      if (winner.Task.IsCompletedSuccessfully)
      {
         // Result is safe to read here because IsCompletedSuccessfully was checked.
         var (client, device, usedCredentials) = winner.Task.Result;
         _logger.LogInformation("Logged in to {Device} as {User}", device, usedCredentials.Username);
         return new MikrotikLoginScanResult(client, device, usedCredentials, log);
      }

      // Which message is chosen depends on the outcomes: any rejected login wins; otherwise only
      // WrongDevice outcomes mean the routers answered but were other devices; with neither, the
      // API was never reached.
      var rejected = log.Count(a => a.Outcome is MikrotikLoginOutcome.AuthenticationFailed);
      var summary = !log.Any(a => a.Outcome == MikrotikLoginOutcome.WrongDevice) || rejected != 0
         ? (rejected > 0
            ? $"None of the {candidates.Count} router(s) accepted the given credentials ({rejected} rejected login, details in Attempts)."
            : $"Found {candidates.Count} router(s) but none was reachable over the API (port {options.Port ?? (options.UseTls ? 8729 : 8728)}). Details in Attempts.")
         : $"Logged in to {candidates.Count} router(s), but none has an interface with MAC {knownMac} (another router). If the router was replaced, drop the old MAC. Details in Attempts.";
      throw new MikrotikDeviceNotFoundException(summary, log);
   }

   // ============================================================== matching

   /// <summary>
   /// Whether the neighbor's MAC could be the device we are looking for - only
   /// an exact match or a near MAC in the same OUI.
   /// </summary>
   private static bool IsCandidateFor(string knownMac, MikrotikNeighbor neighbor)
   {
      // The exact string test runs first and avoids parsing; knownMac is already normalised, so
      // ParseMac gets the canonical form.
      return neighbor.MacAddressText == knownMac
         || MikrotikMac.IsNear(LinkLocal.ParseMac(knownMac), neighbor.MacAddress, MikrotikMac.MaxPortSpread);
   }

   private static string NothingToTryMessage(IReadOnlyList<MikrotikNeighbor> all, string? knownMac)
   {
      if (all.Count == 0)
      {
         return "No MikroTik router was found on the network. Connect this computer to a LAN port (ether2-ether5) of the router.";
      }

      // Only the first five neighbours are listed, so the message stays short on a busy network.
      var seen = string.Join(", ", all.Take(5).Select(n => n.MacAddressText + " " + (n.Identity ?? "?")));
      return knownMac is null
         ? $"Found {all.Count} MikroTik router(s), but none matched the filter (seen: {seen})."
         : $"Found {all.Count} MikroTik router(s), but none is the one with MAC {knownMac} (seen: {seen}). If the router was replaced, drop the old MAC.";
   }

   // ============================================================== the winner test

   /// <summary>
   /// Whether an already logged-in device <i>is</i> the one we are looking for: either the
   /// neighbor's MAC is the known one, or the router reports the known MAC on one of its
   /// interfaces. Null when the router's interfaces could not be read.
   /// </summary>
   /// <param name="client">Open session. The caller decides whether to keep it or close it.</param>
   /// <param name="neighbor">Where we found the device.</param>
   /// <param name="knownMac">The known device's MAC.</param>
   private static async Task<bool?> IsSameRouterAsync(MikrotikClient client, MikrotikNeighbor neighbor,
      string? knownMac)
   {
      // An exact neighbour MAC needs no query, so a user without read rights on interfaces still
      // counts as a match.
      if (neighbor.MacAddressText == knownMac) return true;

      try
      {
         var onRouter = await MikrotikMac.ReadRouterMacsAsync(client).ConfigureAwait(false);
         // knownMac is only null when no MAC was given; then every neighbour is a candidate.
         return onRouter.Contains(knownMac!);
      }
      catch (Exception ex) when (ex is MikrotikException or IOException)
      {
         // the router's interfaces could not be read
         return null;
      }
   }
}
