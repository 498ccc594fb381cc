using System.Net.NetworkInformation;
using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// Comparing and normalizing MikroTik and Winbox MAC addresses. A port's MAC is usually
/// <i>near</i> the router's other MACs but not equal to them, so besides exact matches
/// a small distance within the same OUI is accepted.
/// </summary>
public static class MikrotikMac
{
   /// <summary>The most permitted distance between two MACs, so as not to accept a different device.</summary>
   public const int MaxPortSpread = 16;

   /// <summary>
   /// Is the neighbor's MAC only a <i>small modification</i> of the known MAC? Only within the same OUI
   /// (the first 3 bytes); an unrelated device with a numerically close MAC is not the same.
   /// </summary>
   public static bool IsNear(PhysicalAddress known, PhysicalAddress candidate, int maxDistance = MaxPortSpread)
   {
      var a = ToNumber(known);
      var b = ToNumber(candidate);
      if (a is null || b is null) return false;
      // Shifting off the low 24 bits leaves the OUI; different OUIs are never near, however close
      // the numbers. For example 4C:5E:0C:00:00:01 and 4C:5E:0C:00:00:05 share the OUI and are 4
      // apart.
      if (a.Value >> 24 != b.Value >> 24) return false;
      // The limit is inclusive; with the default of 16, a MAC 16 above or below still counts as
      // near.
      return Math.Abs(a.Value - b.Value) <= maxDistance;
   }

   /// <summary>
   /// Every MAC the router itself has, read over an already logged-in API connection:
   /// the <c>mac-address</c> of every interface, plus the <c>orig-mac-address</c> and
   /// <c>mac-address</c> of the ethernet ports where the user may read them.
   /// </summary>
   public static async Task<IReadOnlySet<string>> ReadRouterMacsAsync(IMikrotikClient client)
   {
      var macs = new HashSet<string>(StringComparer.Ordinal);
      // Every interface's MAC is gathered; a failure here is not caught and reaches the caller.
      foreach (var record in await client.PrintAsync("/interface").ConfigureAwait(false))
      {
         Add(macs, record.Get("mac-address"));
      }

      // The ethernet listing may need more rights than the plain interface listing, so its failure
      // is tolerated.
      try
      {
         foreach (var record in await client.PrintAsync("/interface/ethernet").ConfigureAwait(false))
         {
            Add(macs, record.Get("orig-mac-address"));
            Add(macs, record.Get("mac-address"));
         }
      }
      catch (MikrotikException)
      {
         // no `interface ethernet print` rights - the interface MACs alone are returned
      }

      return macs;
   }

   /// <summary>
   /// Normal form "XX:XX:XX:XX:XX:XX" in upper case (so the PhysicalAddress.ToString() and Winbox
   /// forms compare as strings), or null if the text is not a MAC.
   /// </summary>
   public static string? Normalize(string? mac)
   {
      if (string.IsNullOrWhiteSpace(mac)) return null;
      try
      {
         // Parsing and formatting again yields one canonical form whatever separators or case the
         // input used.
         return MikrotikNeighbor.FormatMac(LinkLocal.ParseMac(mac));
      }
      catch (FormatException)
      {
         return null;
      }
   }

   private static void Add(HashSet<string> macs, string? mac)
   {
      var normalized = Normalize(mac);
      // All-zero MACs on interfaces without hardware addresses are skipped, so they can never
      // match a known MAC.
      if (normalized is not null && normalized != "00:00:00:00:00:00") macs.Add(normalized);
   }

   private static long? ToNumber(PhysicalAddress mac)
   {
      var bytes = mac.GetAddressBytes();
      // Only 6-byte MACs fit this numbering; any other length is treated as not near.
      if (bytes.Length != 6) return null;
      long value = 0;
      // Six bytes fill 48 bits, which a long holds without overflow, so the difference above
      // cannot overflow either.
      foreach (var b in bytes) value = (value << 8) | b;
      return value;
   }
}
