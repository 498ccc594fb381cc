using System;

namespace RalteVex.Mikrotik.Lte;

/// <summary>
/// The router's HiLink service did not answer - the LTE pages are unreachable.
/// </summary>
public sealed class HiLinkUnreachableException : Exception
{
    /// <summary>
    /// The message is passed through as written and the inner exception stays attached, so the
    /// underlying network error is not lost.
    /// </summary>
    public HiLinkUnreachableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
