namespace RalteVex.Mikrotik.Lte;
/// <summary>
/// Error reported by a HiLink modem.
/// </summary>
public sealed class HiLinkException : Exception
{
    /// <summary>
    /// ErrorCode and inner stay null when omitted, so callers must check ErrorCode before comparing
    /// it against specific router codes.
    /// </summary>
    public HiLinkException(string message, int? errorCode = null, Exception? inner = null)
        : base(message, inner) => ErrorCode = errorCode;

    /// <summary>The numeric error code reported by the router, or null if unavailable.</summary>
    public int? ErrorCode { get; }
}
