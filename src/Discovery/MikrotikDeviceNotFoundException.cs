namespace RalteVex.Mikrotik.Discovery;

/// <summary>
/// No neighbour was the expected router or accepted the credentials; <see cref="Attempts"/>
/// says what was tried, so the caller can tell a wrong password from an unreachable router.
/// </summary>
public sealed class MikrotikDeviceNotFoundException : Exception
{
    public MikrotikDeviceNotFoundException(string message, IReadOnlyList<MikrotikLoginAttempt> attempts)
        : base(message) => Attempts = attempts;

    public IReadOnlyList<MikrotikLoginAttempt> Attempts { get; }
}
