namespace RalteVex.Mikrotik.Configuration;

/// <summary>
/// Errors stop a provisioning run before anything is sent; warnings only travel with its result.
/// </summary>
public sealed record MikrotikValidationResult(IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings)
{
    public bool IsValid => Errors.Count == 0;

    /// <summary>Lists every error at once, so a caller can fix the package in one go.</summary>
    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            throw new ArgumentException("The configuration package is invalid: " + string.Join(" ", Errors));
        }
    }
}
