using System.Collections.Concurrent;
using System.Net.Sockets;
using RalteVex.Mikrotik.Api;
using Microsoft.Extensions.Logging;

namespace RalteVex.Mikrotik.Discovery;

public sealed partial class MikrotikLoginScanner
{
   /// <summary>
   /// Tries every address of one neighbour with every credential, in order, and records each
   /// try. A rejected login moves on to the next credential; an address that does not answer the
   /// API moves on to the next address. Returns null when nothing logged in, and also when
   /// <paramref name="cancellationToken"/> is cancelled because another probe won: then any
   /// session opened here is closed.
   /// </summary>
   private async Task<(MikrotikClient Client, MikrotikCredentials Credentials)?> TryDeviceAsync(MikrotikNeighbor neighbor,
      MikrotikLoginScanOptions options, string? knownMac, ConcurrentQueue<MikrotikLoginAttempt> attempts,
      CancellationToken cancellationToken)
   {
      var addresses = neighbor.GetConnectionCandidates();
      if (addresses.Count == 0)
      {
         attempts.Enqueue(new MikrotikLoginAttempt(neighbor, null, null, MikrotikLoginOutcome.Unreachable, "The neighbour announced no address to connect to."));
         return null;
      }

      foreach (var address in addresses)
      {
         foreach (var credentials in options.Credentials)
         {
            MikrotikClient client;
            try
            {
               client = await MikrotikClient.ConnectAsync(new MikrotikConnectionOptions
               {
                  Host = address.ToString(),
                  Username = credentials.Username,
                  Password = credentials.Password,
                  Port = options.Port,
                  UseTls = options.UseTls,
                  ConnectTimeout = options.ConnectTimeout,
                  CommandTimeout = options.CommandTimeout,
               }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
               return null;
            }
            catch (MikrotikCommandException ex)
            {
               var outcome = ex.RouterMessage.Contains("expired", StringComparison.OrdinalIgnoreCase)
                  ? MikrotikLoginOutcome.PasswordExpired
                  : MikrotikLoginOutcome.AuthenticationFailed;
               attempts.Enqueue(new MikrotikLoginAttempt(neighbor, address.ToString(), credentials.Username, outcome, ex.RouterMessage));
               continue;
            }
            catch (Exception ex)
            {
               // Other credentials cannot help where the API does not answer: the next address.
               var outcome = ex switch
               {
                  SocketException or TimeoutException => MikrotikLoginOutcome.Unreachable,
                  FormatException or EndOfStreamException => MikrotikLoginOutcome.WrongDevice,
                  _ => MikrotikLoginOutcome.Error,
               };
               attempts.Enqueue(new MikrotikLoginAttempt(neighbor, address.ToString(), credentials.Username, outcome, ex.Message));
               break;
            }

            bool? same = knownMac is null ? true : await IsSameRouterAsync(client, neighbor, knownMac).ConfigureAwait(false);
            if (same is null)
            {
               _logger.LogWarning("Could not read the interfaces of {Address} to look for MAC {Mac}; keeping the session.", address, knownMac);
            }

            if (cancellationToken.IsCancellationRequested || same == false)
            {
               if (same == false)
               {
                  attempts.Enqueue(new MikrotikLoginAttempt(neighbor, address.ToString(), credentials.Username, MikrotikLoginOutcome.WrongDevice,
                     $"Logged in, but the router has no interface with MAC {knownMac}."));
               }

               await client.DisposeAsync().ConfigureAwait(false);
               return null;
            }

            attempts.Enqueue(new MikrotikLoginAttempt(neighbor, address.ToString(), credentials.Username, MikrotikLoginOutcome.Success, null));
            return (client, credentials);
         }
      }

      return null;
   }
}
