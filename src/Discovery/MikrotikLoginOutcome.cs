using RalteVex.Mikrotik.Api;

namespace RalteVex.Mikrotik.Discovery;

public enum MikrotikLoginOutcome
{
    /// <summary>Authenticated.</summary>
    Success,

    /// <summary>
    /// The router rejected the supplied username or password.
    /// </summary>
    AuthenticationFailed,

    /// <summary>Credentials are valid but RouterOS requires a password change first.</summary>
    PasswordExpired,

    /// <summary>The router could not be reached.</summary>
    Unreachable,

    /// <summary>Anything else that went wrong.</summary>
    Error,

    /// <summary>Something at that address answers, but it is not a MikroTik device.</summary>
    WrongDevice,
}
